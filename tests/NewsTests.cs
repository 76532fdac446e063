/*
 * Drives the news admin pages end to end through Site's clients and checks both the HTML they
 * return and the News rows they write. Each test seeds rows named "newsT…" and users named
 * "news_…", and its finally block calls Clean, so the rows are removed even when an assertion
 * fails. Site.User takes one level per area, and the third value is the News level. The tests use
 * level 1 for a plain author and level 2 for full news rights.
 */
using System.Linq;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;
using Xunit;

public class NewsTests
{
    static string Text(System.Net.Http.HttpResponseMessage r) => r.Content.ReadAsStringAsync().Result;
    /// <summary>
    /// Location is null when the response is not a redirect, and the null-conditional passes that
    /// null on, so Assert.Null on it shows the request was allowed.
    /// </summary>
    static string Loc(System.Net.Http.HttpResponseMessage r) => r.Headers.Location?.ToString();
    /// <summary>
    /// Throws if no row matches, so a failed save surfaces here. Names are unique to each test, so
    /// row 0 is the article just written.
    /// </summary>
    static int Id(string name) => (int)Site.Rows("SELECT ID FROM News WHERE NName=@n", new MySqlParameter("@n", name))[0][0];
    /// <summary>
    /// In SQL the pattern becomes 'news\_%', which escapes the underscore so only names starting
    /// with a literal "news_" are deleted.
    /// </summary>
    static void Clean() => Site.M.ExecCMD("DELETE FROM News WHERE NName LIKE 'newsT%'; DELETE FROM NCat WHERE NName LIKE 'newsT%'; DELETE FROM Users WHERE UName LIKE 'news\\_%'");

    [Fact]
    public void AuthorCreatesEditsAndDeletesArticle()
    {
        try
        {
            // The category must exist before the form is fetched, because the article page lists
            // NCat rows as options.
            Site.M.ExecCMD("INSERT INTO NCat (NName) VALUES ('newsT Local')");
            var c = Site.User("news_author", 0, 0, 1, 0, 0, 0, 0, 0, 0, 0);
            Assert.Contains("<option>newsT Local</option>", Site.Get(c, "/Admin/NewsArticle"));
            // NewsID "-1" makes NewsConf insert a new article, and rte1 carries the body HTML.
            Assert.Contains("article was saved", Text(Site.Post(c, "/Admin/NewsConf", "NewsID", "-1", "NewsName", "newsT One", "rte1", "<p>Hi</p>", "NewsCat", "newsT Local")));
            int id = Id("newsT One");
            string page = Site.Get(c, "/Admin/NewsArticle?ID=" + id);
            // The stored body comes back HTML-encoded inside the textarea, so its tags appear as
            // entities.
            Assert.Contains("&lt;p&gt;Hi&lt;/p&gt;</textarea>", page);
            Assert.Contains("action=\"/Admin/NewsDel\"", page);

            // Posting the real ID updates the same row instead of inserting, changing both the
            // name and the text.
            Site.Post(c, "/Admin/NewsConf", "NewsID", id.ToString(), "NewsName", "newsT Two", "rte1", "<p>Bye</p>", "NewsCat", "newsT Local");
            Assert.Equal("<p>Bye</p>", Site.Rows("SELECT NText FROM News WHERE ID=" + id)[0][0]);
            // DataBase.dsNews is a static cache, so this checks that a save also refreshes it
            // (column 1 holds the name).
            Assert.Contains(DataBase.dsNews.Tables[0].Rows.Cast<System.Data.DataRow>(), r => r[1].ToString() == "newsT Two");

            Assert.Contains("article was deleted", Text(Site.Post(c, "/Admin/NewsDel", "NewsID", id.ToString())));
            Assert.Empty(Site.Rows("SELECT * FROM News WHERE ID=" + id));
        }
        finally { Clean(); }
    }

    [Fact]
    public void ListPagesNewestFirstFiltersAndSearches()
    {
        try
        {
            // Creates 21 articles dated 1 to 21 January, one more than a page of 20, so page 2
            // must hold exactly one.
            for (int i = 1; i <= 21; i++)
                Site.M.ExecCMD("INSERT INTO News (NName, NText, NDate, NCat, Author) VALUES ('newsT " + i + "', 'x', '2001-01-" + i + "', 'newsT A', 'admin')");
            // The "&" in this category checks query-string encoding, and only this text contains
            // "needle".
            Site.M.ExecCMD("INSERT INTO News (NName, NText, NDate, NCat, Author) VALUES ('newsT B', 'a needle here', '2001-01-05', 'newsT B&C', 'admin')");
            var a = Site.Admin();
            string p1 = Site.Get(a, "/Admin/News?C=newsT%20A");
            // Each listed article links to NewsArticle?ID=, so counting those links counts the
            // rows on the page.
            Assert.Equal(20, Regex.Matches(p1, "NewsArticle\\?ID=").Count);
            Assert.True(p1.IndexOf(">newsT 21<") < p1.IndexOf(">newsT 20<"));
            // The next-page link keeps the category filter, with "&" written as &amp; and the
            // space as %20.
            Assert.Contains("News?P=2&amp;C=newsT%20A\"", p1);
            string p2 = Site.Get(a, "/Admin/News?P=2&C=newsT%20A");
            Assert.Single(Regex.Matches(p2, "NewsArticle\\?ID="));
            Assert.Contains(">newsT 1<", p2);
            // %26 makes the "&" part of the category value instead of starting a new parameter.
            Assert.Contains(">newsT B<", Site.Get(a, "/Admin/News?C=newsT%20B%26C"));

            string found = Text(Site.Post(a, "/Admin/News", "Search", "needle"));
            Assert.Contains(">newsT B<", found);
            Assert.Single(Regex.Matches(found, "NewsArticle\\?ID="));
            // With C set, the search stays within category A, where no text contains "needle".
            Assert.DoesNotContain(">newsT B<", Text(Site.Post(a, "/Admin/News?C=newsT%20A", "Search", "needle")));
        }
        finally { Clean(); }
    }

    [Fact]
    public void OnlyAuthorOrNewsAdminChangesAnothersArticle()
    {
        try
        {
            var own = Site.User("news_l1", 0, 0, 1, 0, 0, 0, 0, 0, 0, 0);
            // Has News level 1 plus Events level 2, to show that rights in another area give no
            // access to others' articles.
            var events = Site.User("news_ev", 0, 2, 1, 0, 0, 0, 0, 0, 0, 0);
            var admin = Site.User("news_l2", 0, 0, 2, 0, 0, 0, 0, 0, 0, 0);
            // The author is admin, so none of the three test users owns this article.
            Site.M.ExecCMD("INSERT INTO News (NName, NText, NDate, NCat, Author) VALUES ('newsT Other', 'x', '2001-01-01', '', 'admin')");
            Site.M.ExecCMD("INSERT INTO NCat (NName) VALUES ('newsT cat')");
            string id = Id("newsT Other").ToString();
            foreach (var c in new[] { own, events })
            {
                // GetAsync is used because Site.Get would throw on the redirect status.
                var res = c.GetAsync("/Admin/NewsArticle?ID=" + id).Result;
                Assert.Equal("/Admin/Index?NoAdmin=true", Loc(res));
                Assert.DoesNotContain("newsT Other", Text(res));
                Assert.Equal("/Admin/Index?NoAdmin=true", Loc(Site.Post(c, "/Admin/NewsConf", "NewsID", id, "NewsName", "newsT Changed", "rte1", "y", "NewsCat", "")));
                Assert.Equal("/Admin/Index?NoAdmin=true", Loc(Site.Post(c, "/Admin/NewsDel", "NewsID", id)));
            }
            // The refused posts from both users left the row unchanged.
            Assert.Equal("newsT Other", Site.Rows("SELECT NName FROM News WHERE ID=" + id)[0][0]);

            // For the level-2 user a null Location means the page was served.
            Assert.Null(Loc(admin.GetAsync("/Admin/NewsArticle?ID=" + id).Result));
            Assert.Null(Loc(Site.Post(admin, "/Admin/NewsConf", "NewsID", id, "NewsName", "newsT Changed", "rte1", "y", "NewsCat", "")));
            Assert.Equal("newsT Changed", Site.Rows("SELECT NName FROM News WHERE ID=" + id)[0][0]);
            Assert.Null(Loc(Site.Post(admin, "/Admin/NewsDel", "NewsID", id)));
            Assert.Empty(Site.Rows("SELECT * FROM News WHERE ID=" + id));
        }
        finally { Clean(); }
    }
}
