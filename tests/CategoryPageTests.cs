using System.Net;
using MySql.Data.MySqlClient;
using Xunit;

public class CategoryPageTests
{
    // Add (the INSERT must name NName), rename (the items of the category follow) and delete.
    [Theory]
    [InlineData("PageCat", "PCat", "INSERT INTO Pages VALUES ('CatT page', 'CatT old', '', 'admin')", "SELECT * FROM Pages WHERE Category='CatT new'")]
    [InlineData("NewsCategories", "NCat", "INSERT INTO News (NName, NDate, NCat) VALUES ('CatT news', CURDATE(), 'CatT old')", "SELECT * FROM News WHERE NCat='CatT new'")]
    public void CategoryAddRenameDelete(string view, string table, string item, string moved)
    {
        var c = Site.Admin();
        string conf = table == "PCat" ? "/Admin/PageCatConf" : "/Admin/NewsCatConf";
        try
        {
            Site.Post(c, conf, "nc0", "CatT old");
            string id = Site.Rows("SELECT ID FROM " + table + " WHERE NName='CatT old'")[0][0].ToString();
            Assert.Contains("value=\"CatT old\"", Site.Get(c, "/Admin/" + view));
            Site.M.ExecCMD(item);
            Site.Post(c, conf, "c0", "CatT new", "ci0", id, "oc0", "CatT old");
            Assert.Equal("CatT new", Site.Rows("SELECT NName FROM " + table + " WHERE ID=@i", new MySqlParameter("@i", id))[0][0]);
            Assert.Single(Site.Rows(moved));
            Site.Post(c, conf, "c0", "", "ci0", id, "oc0", "CatT new");
            Assert.Empty(Site.Rows("SELECT * FROM " + table + " WHERE NName LIKE 'CatT%'"));
        }
        finally
        {
            Site.M.ExecCMD("DELETE FROM " + table + " WHERE NName LIKE 'CatT%'");
            Site.M.ExecCMD("DELETE FROM Pages WHERE PageName LIKE 'CatT%'");
            Site.M.ExecCMD("DELETE FROM News WHERE NName LIKE 'CatT%'");
        }
    }

    // The rename goes from a name with an apostrophe: escaping it twice matched no row.
    [Fact]
    public void PageCreateEditRenameDelete()
    {
        var c = Site.Admin();
        try
        {
            Site.Post(c, "/Admin/CustomConf", "Page Name", "CatT O'Page", "Page Category", "", "rte1", "<p>one</p>", "Old Page Name", "");
            Assert.Contains("<option>CatT O&#x27;Page</option>", Site.Get(c, "/Admin/Custom"));
            string editor = Site.Post(c, "/Admin/Custom", "Page", "CatT O'Page").Content.ReadAsStringAsync().Result;
            Assert.Contains("&lt;p&gt;one&lt;/p&gt;</textarea>", editor);
            Assert.Contains("name=\"Old Page Name\" value=\"CatT O&#x27;Page\"", editor);
            Site.Post(c, "/Admin/CustomConf", "Page Name", "CatT Renamed", "Page Category", "", "rte1", "<p>two</p>", "Old Page Name", "CatT O'Page");
            Assert.Equal("<p>two</p>", Site.Rows("SELECT PT FROM Pages WHERE PageName LIKE 'CatT%'")[0][0]);
            Site.Post(c, "/Admin/CustomDel", "Page", "CatT Renamed");
            Assert.Empty(Site.Rows("SELECT * FROM Pages WHERE PageName LIKE 'CatT%'"));
        }
        finally
        {
            Site.M.ExecCMD("DELETE FROM Pages WHERE PageName LIKE 'CatT%'");
        }
    }

    // The check reads the Custom level: an events admin with Custom 1 is refused, a Custom admin is not.
    [Fact]
    public void OnlyAuthorOrCustomAdminChangesAPage()
    {
        string[] form = { "Page", "CatT Theirs", "Old Page Name", "CatT Theirs", "Page Name", "CatT Theirs", "Page Category", "", "rte1", "changed" };
        string[] urls = { "/Admin/Custom", "/Admin/CustomConf", "/Admin/CustomDel" };
        try
        {
            Site.Post(Site.User("catt_author", 1, 0, 0, 0, 0, 0, 0, 0, 0, 0), urls[1], "Page Name", "CatT Theirs", "Page Category", "", "rte1", "mine", "Old Page Name", "");
            var events = Site.User("catt_events", 1, 2, 0, 0, 0, 0, 0, 0, 0, 0);
            foreach (string u in urls)
                Assert.Equal("/Admin/Index?NoAdmin=true", Site.Post(events, u, form).Headers.Location?.ToString());
            Assert.Equal("mine", Site.Rows("SELECT PT FROM Pages WHERE PageName='CatT Theirs'")[0][0]);
            var admin = Site.User("catt_admin", 2, 0, 0, 0, 0, 0, 0, 0, 0, 0);
            foreach (string u in urls)
                Assert.Equal(HttpStatusCode.OK, Site.Post(admin, u, form).StatusCode);
            Assert.Empty(Site.Rows("SELECT * FROM Pages WHERE PageName='CatT Theirs'"));
        }
        finally
        {
            Site.M.ExecCMD("DELETE FROM Pages WHERE PageName LIKE 'CatT%'");
            Site.M.ExecCMD("DELETE FROM Users WHERE UName LIKE 'catt_%'");
        }
    }
}
