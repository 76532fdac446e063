/*
 * Runs a survey through its whole life: an admin creates it, starts it for the board e-mail
 * addresses, and an anonymous client answers through the mailed link. The tests then check
 * results, audit, reminders, private mode and expiry, and a second test checks who may edit a new
 * survey. Links are read from mail files under /var/mail/site/new, which is why the first test
 * points the API row's Server at localhost. Names carry DateTime.Now.Ticks so that repeated runs
 * do not collide.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;
using Xunit;

public class SurveyTests
{
    // The survey links in the stand-in's mails to one address (quoted-printable undone), oldest first.
    static string[] Links(string to) => Directory.GetFiles("/var/mail/site/new").Select(File.ReadAllText)
        .Where(t => t.Contains("\nTo: " + to + "\n")).Select(t => Regex.Replace(t, "=\r?\n", "").Replace("=3D", "="))
        .Select(t => Regex.Match(t, "/Home/Survey\\?[^']+").Value).ToArray();

    static MySqlParameter P(object v) => new MySqlParameter("@p", v);

    /// <summary>
    /// Fixes expiry far in the future and Private at 0, then appends the question fields: q{n} for
    /// question text and a{n}|{k} for choice k.
    /// </summary>
    static HttpResponseMessage Save(HttpClient c, string id, string title, params string[] more) =>
        Site.Post(c, "/Admin/SurveyConf", new[] { "ID", id, "Title", title, "Exp", "2099-01-01", "Private", "0" }.Concat(more).ToArray());

    [Fact]
    public void SurveyStartAnswerRemindResultsAudit()
    {
        string n = "sv" + DateTime.Now.Ticks, a = n + "a@localhost", b = n + "b@localhost";
        var c = Site.Admin();
        // Choices Red and Blue plus an empty field for q0. "Why" gets only an empty choice and is
        // later shown as a text input.
        Save(c, "-1", n, "q0", "Colour", "a0|0", "Red", "a0|1", "Blue", "a0|2", "", "q1", "Why", "a1|0", "");
        string id = Site.Rows("SELECT ID FROM Survey WHERE SName=@p", P(n))[0][0].ToString();
        try
        {
            // The two addresses joined by ";" become the survey's recipients.
            Site.M.ExecCMD("UPDATE API SET Server='localhost', BoardEmails=@p", P(a + ";" + b));
            Assert.Contains(b, Site.Get(c, "/Admin/SurveyStart?ID=" + id));
            // Calling Start a second time only reports "running", and the single mail to a shows
            // that nothing was sent again.
            Assert.Contains("running", Site.Get(c, "/Admin/SurveyStart?ID=" + id));
            string link = Assert.Single(Links(a));
            // Each link carries the survey ID, the recipient's address and a token.
            Assert.StartsWith("/Home/Survey?ID=" + id + "&Email=" + b + "&Token=", Assert.Single(Links(b)));

            // A client with no logon answers using the link alone.
            var p = Site.Client();
            Assert.Matches("name=\"q0\" value=\"Blue\"[\\s\\S]*<input name=\"q1\" />", Site.Get(p, link));
            // Changing the last three characters of the token makes the link invalid.
            Assert.Contains("not valid", Site.Get(p, link.Remove(link.Length - 3) + "xyz"));
            // The trailing "|" in "Because|" does not appear in the results or the audit.
            Assert.Contains("stored", Site.Post(p, link, "q0", "Blue", "q1", "Because|").Content.ReadAsStringAsync().Result);
            // A second answer through the same link is refused, and the results below still count
            // only the first.
            Assert.Contains("already", Site.Post(p, link, "q0", "Red", "q1", "Again").Content.ReadAsStringAsync().Result);

            Assert.Matches("Red: 0</p>\\s*<p>Blue: 1</p>\\s*<h3>Why</h3>\\s*<p>Because</p>\\s*<p><a", Site.Get(c, "/Admin/SurveyResults?ID=" + id));
            string audit = Site.Get(c, "/Admin/SurveyAudit?ID=" + id);
            Assert.Matches(a + "</td>\\s*<td>Answered</td>\\s*<td>Blue</td>\\s*<td>Because</td>", audit);
            Assert.Matches(b + "</td>\\s*<td>Not answered</td>", audit);

            // A reminder goes only to b, who has not answered, so a keeps one mail and b now has
            // two.
            string remind = Site.Get(c, "/Admin/SurveyRemind?ID=" + id);
            Assert.Contains(b, remind);
            Assert.DoesNotContain(a, remind);
            Assert.Single(Links(a));
            Assert.Equal(2, Links(b).Length);

            Site.M.ExecCMD("UPDATE Survey SET Private=1 WHERE ID=@p", P(id));
            audit = Site.Get(c, "/Admin/SurveyAudit?ID=" + id);
            // Once the survey is private, the audit stops at the status and shows no answers.
            Assert.Matches(a + "</td>\\s*<td>Answered</td>\\s*</tr>", audit);

            Site.M.ExecCMD("UPDATE Survey SET Expires='2000-01-01' WHERE ID=@p", P(id));
            Assert.Contains("expired", Site.Get(p, Links(b)[0]));
        }
        finally
        {
            // Clears the recipients so later runs start with none, but the server stays at
            // localhost.
            Site.M.ExecCMD("UPDATE API SET BoardEmails=''");
            Site.M.ExecCMD("DELETE FROM SurveyResponse WHERE SurveyID=@p", P(id));
            Site.M.ExecCMD("DELETE FROM Survey WHERE ID=@p", P(id));
        }
    }

    // New surveys failed (no row to read the author from, five values for seven columns); their
    // writer must then be able to edit them, another level-1 user must not.
    [Fact]
    public void SurveyNewGetsAuthorWhoAloneAtLevelOneMayEdit()
    {
        string n = "sv" + DateTime.Now.Ticks;
        // Both users have only Survey level 1, the tenth value.
        HttpClient w = Site.User(n + "w", 0, 0, 0, 0, 0, 0, 0, 0, 0, 1), o = Site.User(n + "o", 0, 0, 0, 0, 0, 0, 0, 0, 0, 1);
        try
        {
            // A null Location means the save was accepted instead of redirected to NoAdmin.
            Assert.Null(Save(w, "-1", n, "q0", "Q").Headers.Location);
            var row = Site.Rows("SELECT ID, Author FROM Survey WHERE SName=@p", P(n))[0];
            Assert.Equal(n + "w", row[1]);
            Assert.Null(Save(w, row[0].ToString(), n, "q0", "Q2").Headers.Location);
            // The other level-1 user is redirected, with "True" capitalised here, and the save is
            // not applied.
            Assert.Equal("/Admin/Index?NoAdmin=True", Save(o, row[0].ToString(), n, "q0", "Q3").Headers.Location.ToString());
            var res = o.GetAsync("/Admin/Survey?ID=" + row[0]).Result;
            Assert.Equal("/Admin/Index?NoAdmin=True", res.Headers.Location.ToString());
            Assert.DoesNotContain("Q2", res.Content.ReadAsStringAsync().Result);
            // Questions are stored with "|" after each one, and the writer's "Q2" is still in
            // place.
            Assert.Equal("Q2|", Site.Rows("SELECT Questions FROM Survey WHERE SName=@p", P(n))[0][0]);
        }
        finally
        {
            Site.M.ExecCMD("DELETE FROM Survey WHERE SName=@p", P(n));
            Site.M.ExecCMD("DELETE FROM Users WHERE UName LIKE @p", P(n + "%"));
        }
    }
}
