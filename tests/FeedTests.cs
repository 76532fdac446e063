using System;
using System.Text.RegularExpressions;
using System.Threading;
using MySql.Data.MySqlClient;
using Xunit;

public class FeedTests
{
    // The feeds are built on a background task after each refresh: poll until want shows.
    static string Feed(string path, string want)
    {
        string s = "";
        for (int i = 0; i < 50 && !s.Contains(want); i++)
        {
            Thread.Sleep(100);
            s = Site.Get(Site.Client(), path);
        }
        return s;
    }

    static string Id(string sql, string name) => Site.Rows(sql, new MySqlParameter("@n", name))[0][0].ToString();

    [Fact]
    public void FeedsHoldSavedArticleAndEventAndTheirPagesOpen()
    {
        var admin = Site.Admin(); // builds the site, which sets the connection string
        try
        {
            // Five older articles far ahead of any other test's, so the saved one makes six.
            for (int i = 1; i <= 5; i++)
                Site.M.ExecCMD("INSERT INTO News (NName, NText, NDate, NCat, Author) VALUES (@n, 'x', @d, '', 'admin')",
                    new MySqlParameter("@n", "FeedOld" + i), new MySqlParameter("@d", "2999-01-0" + i));
            Site.Post(admin, "/Admin/NewsConf", "NewsID", "-1", "NewsName", "FeedNews", "NewsCat", "",
                "rte1", "<p>Feed <b>bold</b></p>\n<p>two &amp; three</p>");
            string id = Id("SELECT ID FROM News WHERE NName=@n", "FeedNews");
            // Newest of the six; the event's save below refreshes the feeds again.
            Site.M.ExecCMD("UPDATE News SET NDate='2999-01-09' WHERE ID=" + id);
            Site.Post(admin, "/Admin/CalendarConf", "EventID", "-1", "Event Name", "FeedEvent",
                "EventDate", DateTime.Today.ToString("yyyy-MM-dd"), "EventTime", "10:30", "rte1", "<p>Event text</p>");
            string eid = Id("SELECT ID FROM Event WHERE EDesc=@n", "FeedEvent");

            string news = Feed("/News.rss", "FeedNews");
            Assert.Contains("<description>Feed bold two &amp; three</description>", news);
            Assert.Contains("/Home/NewsArticle?ID=" + id + "</link>", news);
            Assert.Contains("<pubDate>" + new DateTime(2999, 1, 9).ToString("ddd, dd MMM yyyy") + " 00:00:00 MST</pubDate>", news);
            Assert.Contains("FeedOld2", news);
            Assert.DoesNotContain("FeedOld1", news);
            Assert.Equal(5, Regex.Matches(news, "<item>").Count);
            Assert.Contains("<title>[es] FeedNews</title>", Feed("/NewsSpanish.rss", "FeedNews"));
            Assert.Contains("<title>[vi] FeedNews</title>", Feed("/NewsVietnamese.rss", "FeedNews"));

            string cal = Feed("/Calendar.rss", "FeedEvent");
            Assert.Contains("<pubDate>" + DateTime.Today.ToString("ddd, dd MMM yyyy") + " 10:30:00 MST</pubDate>", cal);
            Assert.Contains("/Home/CalendarEvent?ID=" + eid + "</link>", cal);
            Assert.Contains("<title>[es] FeedEvent</title>", Feed("/CalendarSpanish.rss", "FeedEvent"));

            var c = Site.Client();
            var r = c.GetAsync("/Calendar.rss").Result;
            Assert.Equal("application/rss+xml; charset=utf-8", r.Content.Headers.ContentType.ToString());
            Assert.Contains("href=\"/RSS.XSL\"", r.Content.ReadAsStringAsync().Result);
            Assert.Contains("<xsl:for-each select=\"rss/channel/item\">", Site.Get(c, "/RSS.XSL"));

            Assert.Contains("<b>bold</b>", Site.Get(c, "/Home/NewsArticle?ID=" + id));
            Assert.Contains("Event text", Site.Get(c, "/Home/CalendarEvent?ID=" + eid));
        }
        finally
        {
            Site.M.ExecCMD("DELETE FROM News WHERE NName LIKE 'Feed%'");
            Site.M.ExecCMD("DELETE FROM Event WHERE EDesc='FeedEvent'");
        }
    }

    [Fact]
    public void RecurringEventPageShowsItsDates()
    {
        var c = Site.Client();
        try
        {
            Site.M.ExecCMD("INSERT INTO RecEvent (SDate, EDate, EDesc, EText, EDay, EFreq, EWeek, ETime, Author) VALUES ('2999-01-01', '2999-06-30', 'FeedRec', '<p>Rec text</p>', 1, 1, 1, '18:00', 'admin')");
            string page = Site.Get(c, "/Home/CalendarRecEvent?ID=" + Id("SELECT ID FROM RecEvent WHERE EDesc=@n", "FeedRec"));
            Assert.Contains("FeedRec", page);
            Assert.Contains("Rec text", page);
            Assert.Contains(new DateTime(2999, 6, 30).ToShortDateString(), page);
        }
        finally
        {
            Site.M.ExecCMD("DELETE FROM RecEvent WHERE EDesc='FeedRec'");
        }
    }
}
