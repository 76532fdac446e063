using System;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;
using Xunit;

public class CalendarTests
{
    static readonly DateTime First = DateTime.Today.AddDays(1 - DateTime.Today.Day);

    static string Day(DateTime d) => d.ToString("yyyy-MM-dd");

    // The calendar page of the month r months from this one, and the entries of one day's cell.
    static string Page(HttpClient c, int r) => Site.Get(c, "/Admin/Calendar?D=" + Day(First.AddMonths(r)));

    static string Cell(string page, int day) => Regex.Match(page, "<b>" + day + "</b>(.*?)</td>", RegexOptions.Singleline).Groups[1].Value;

    static string Id(string table, string name) => Site.Rows("SELECT ID FROM " + table + " WHERE EDesc=@n", new MySqlParameter("@n", name))[0][0].ToString();

    static HttpResponseMessage Save(HttpClient c, string name, DateTime date, string id = "-1") =>
        Site.Post(c, "/Admin/CalendarConf", "Event Name", name, "EventDate", Day(date), "EventTime", "10:30", "rte1", "<p>x</p>", "EventID", id);

    static HttpResponseMessage SaveRec(HttpClient c, string name, string week, string id = "-1", int startDay = 1) =>
        Site.Post(c, "/Admin/CalendarRecConf", "Event Name", name, "StartDate", Day(First.AddDays(startDay - 1)), "EndDate", Day(First.AddMonths(3).AddDays(-1)),
            "EventTime", "18:00", "rte1", "x", "Day", "2", "Week", week, "RecurWeek", "0", "EventID", id);

    [Fact]
    public void OneOffEventShowsOnItsOwnDayOnlyAndIsEditedAndDeleted()
    {
        var a = Site.Admin();
        // The 1st of next month: the old window (today to a month from today) showed it this month.
        Save(a, "CalOneOff", First.AddMonths(1));
        string id = Id("Event", "CalOneOff");
        Assert.Contains("CalendarEvent?ID=" + id + "\">", Cell(Page(a, 1), 1));
        Assert.Equal(1, Enumerable.Range(0, 16).Sum(r => Regex.Matches(Page(a, r), "CalOneOff").Count));
        Assert.Contains("value=\"CalOneOff\"", Site.Get(a, "/Admin/CalendarEvent?ID=" + id));

        // Moved to the 1st of this month, which the old window left out (unless today is the 1st).
        Save(a, "CalOneOffB", First, id);
        Assert.Contains("CalOneOffB", Cell(Page(a, 0), 1));
        Assert.DoesNotContain("CalOneOff", Page(a, 1));

        Site.Post(a, "/Admin/CalendarDel", "EventID", id);
        Assert.Empty(Site.Rows("SELECT * FROM Event WHERE ID=" + id));
        Assert.DoesNotContain("CalOneOff", Page(a, 0));
    }

    [Fact]
    public void RecurringEventShowsOnTheRightTuesdayOfEachMonthInItsDatesAndIsEditedAndDeleted()
    {
        var a = Site.Admin();
        SaveRec(a, "CalRecur", "2");
        string id = Id("RecEvent", "CalRecur");
        for (int r = 0; r < 4; r++)
        {
            string page = Page(a, r);
            Assert.Equal(r < 3 ? 1 : 0, Regex.Matches(page, "CalRecur").Count);
            if (r < 3)
                Assert.Contains("CalendarRecEvent?ID=" + id + "\">", Cell(page, 8 + (9 - (int)First.AddMonths(r).DayOfWeek) % 7));
        }
        Assert.Contains("<option value=\"2\" selected=\"selected\">Tuesday", Site.Get(a, "/Admin/CalendarRecEvent?ID=" + id));

        // Starting on the 8th, after this month's 1st Tuesday: it shows from next month's.
        SaveRec(a, "CalRecurB", "1", id, 8);
        Assert.DoesNotContain("CalRecurB", Page(a, 0));
        Assert.Contains("CalRecurB", Cell(Page(a, 1), 1 + (9 - (int)First.AddMonths(1).DayOfWeek) % 7));

        Site.Post(a, "/Admin/CalendarRecDel", "EventID", id);
        Assert.Empty(Site.Rows("SELECT * FROM RecEvent WHERE ID=" + id));
        Assert.DoesNotContain("CalRecur", Page(a, 1));
    }

    [Fact]
    public void LevelOneUserCannotChangeAnothersEvent()
    {
        var a = Site.Admin();
        Save(a, "CalOthers", First);
        SaveRec(a, "CalOthersRec", "1");
        string id = Id("Event", "CalOthers"), rid = Id("RecEvent", "CalOthersRec");
        try
        {
            var u = Site.User("caluser", 0, 1, 0, 0, 0, 0, 0, 0, 0, 0);
            foreach (var res in new[] { Save(u, "CalTaken", First, id), Site.Post(u, "/Admin/CalendarDel", "EventID", id),
                SaveRec(u, "CalTaken", "1", rid), Site.Post(u, "/Admin/CalendarRecDel", "EventID", rid) })
                Assert.Equal("/Admin/Index?NoAdmin=true", res.Headers.Location.ToString());
            // Opening the other's event is refused before its data is read out.
            foreach (var res in new[] { u.GetAsync("/Admin/CalendarEvent?ID=" + id).Result, u.GetAsync("/Admin/CalendarRecEvent?ID=" + rid).Result })
            {
                Assert.Equal("/Admin/Index?NoAdmin=true", res.Headers.Location.ToString());
                Assert.DoesNotContain("CalOthers", res.Content.ReadAsStringAsync().Result);
            }
            Assert.Equal("CalOthers", Site.Rows("SELECT EDesc FROM Event WHERE ID=" + id)[0][0]);
            Assert.Equal("CalOthersRec", Site.Rows("SELECT EDesc FROM RecEvent WHERE ID=" + rid)[0][0]);
        }
        finally
        {
            Site.M.ExecCMD("DELETE FROM Event WHERE ID=" + id);
            Site.M.ExecCMD("DELETE FROM RecEvent WHERE ID=" + rid);
            Site.M.ExecCMD("DELETE FROM Users WHERE UName='caluser'");
            Site.M.Refresh();
        }
    }

    // A database error during a refresh reaches the caller instead of ending the process.
    [Fact]
    public void RefreshErrorReachesCaller()
    {
        Site.M.ExecCMD("RENAME TABLE Event TO EventGone");
        try
        {
            Assert.Throws<MySqlException>(() => Site.M.Refresh());
        }
        finally
        {
            Site.M.ExecCMD("RENAME TABLE EventGone TO Event");
            Site.M.Refresh();
        }
    }
}
