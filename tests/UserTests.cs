/*
 * Checks that the ten per-area levels gate the admin pages, and that admins can list, edit and
 * delete users while users change their own passwords. Site.Client asserts a successful logon, so
 * calling it is itself the test that a password works.
 */
using System.Linq;
using Xunit;

public class UserTests
{
    /// <summary>
    /// This Loc throws when there is no redirect, so each use also asserts that one happened.
    /// </summary>
    static string Loc(System.Net.Http.HttpResponseMessage r) => r.Headers.Location.ToString();

    [Fact]
    public void LevelsLetUsersIntoTheirAreasOnly()
    {
        try
        {
            var c = Site.User("users_news", 0, 0, 1, 0, 0, 0, 0, 0, 0, 0);
            Assert.Contains("<h2>News</h2>", Site.Get(c, "/Admin/News"));
            // Users, UserDel and SurveyAudit all need levels this user lacks, and each redirects
            // to NoAccess.
            Assert.Equal("/Admin/Index?NoAccess=true", Loc(c.GetAsync("/Admin/Users").Result));
            Assert.Equal("/Admin/Index?NoAccess=true", Loc(c.GetAsync("/Admin/UserDel?u=admin").Result));
            Assert.Equal("/Admin/Index?NoAccess=true", Loc(c.GetAsync("/Admin/SurveyAudit?ID=1").Result));
            // The refused UserDel call left admin in place.
            Assert.Single(Site.Rows("SELECT * FROM Users WHERE UName='admin'"));
            Assert.Contains("You have no access", Site.Get(c, "/Admin/Index?NoAccess=true"));
        }
        finally { Site.M.ExecCMD("DELETE FROM Users WHERE UName='users_news'"); }
    }

    [Fact]
    public void AdminListsEditsAndDeletesUser()
    {
        // Only HOpt, the eighth value, is set to 2. There is no finally block, so removal relies
        // on the UserDel call at the end.
        Site.User("users_edit", 0, 0, 0, 0, 0, 0, 0, 2, 0, 0);
        var a = Site.Admin();
        Assert.Contains("UserDetails?u=users_edit", Site.Get(a, "/Admin/Users"));
        string page = Site.Get(a, "/Admin/UserDetails?u=users_edit");
        Assert.Contains("name=\"OUser\" value=\"users_edit\"", page);
        // HomeOpt's level comes in ViewData["HOpt"] for the HOpt select.
        Assert.Matches("name=\"HOpt\">\\s*<option>0</option>\\s*<option>1</option>\\s*<option selected=\"selected\">2<", page);
        // A blank form for a new user preselects level 0.
        Assert.Contains("<option selected=\"selected\">0</option>", Site.Get(a, "/Admin/UserDetails"));

        // The empty Password keeps the old one, as the "pw" logon below proves.
        Site.Post(a, "/Admin/UserConf", "OUser", "users_edit", "User", "users_edit", "Password", "", "Custom", "1", "Events", "0",
            "News", "2", "NewsCat", "0", "PageCat", "1", "EUsers", "0", "Upload", "0", "HOpt", "0", "API", "0", "Survey", "2");
        // The levels start at the fifth column, in the same order as the posted areas.
        Assert.Equal(new object[] { 1, 0, 2, 0, 1, 0, 0, 0, 0, 2 },
            Site.Rows("SELECT * FROM Users WHERE UName='users_edit'")[0].ItemArray.Skip(4).ToArray());
        Site.Client("users_edit", "pw");

        Site.Post(a, "/Admin/UserConf", "OUser", "users_edit", "User", "users_edit", "Password", "pw2", "Custom", "0", "Events", "0",
            "News", "0", "NewsCat", "0", "PageCat", "0", "EUsers", "0", "Upload", "0", "HOpt", "0", "API", "0", "Survey", "0");
        Site.Client("users_edit", "pw2");

        Assert.Contains("The user was deleted", Site.Get(a, "/Admin/UserDel?u=users_edit"));
        Assert.Empty(Site.Rows("SELECT * FROM Users WHERE UName='users_edit'"));
    }

    [Fact]
    public void UserChangesOwnPassword()
    {
        try
        {
            // All ten levels are zero, yet the user can still change their own password.
            var c = Site.User("users_pw", new int[10]);
            // A wrong old password redirects with Denied, to a relative location.
            Assert.Equal("ChangePassword?Denied=true", Loc(Site.Post(c, "/Admin/PasswordConf", "OldPassword", "x", "NewPassword", "n", "ConfPassword", "n")));
            Assert.Contains("old password is wrong", Site.Get(c, "/Admin/ChangePassword?Denied=true"));
            Assert.Equal("ChangePassword?MisMatch=true", Loc(Site.Post(c, "/Admin/PasswordConf", "OldPassword", "pw", "NewPassword", "n", "ConfPassword", "m")));
            Assert.Contains("confirmation differ", Site.Get(c, "/Admin/ChangePassword?MisMatch=true"));
            // Logging on again with "pw" shows that both refused attempts left the password
            // unchanged.
            c = Site.Client("users_pw", "pw");
            Assert.Contains("password was changed", Site.Post(c, "/Admin/PasswordConf", "OldPassword", "pw", "NewPassword", "n", "ConfPassword", "n").Content.ReadAsStringAsync().Result);
            Site.Client("users_pw", "n");
        }
        finally { Site.M.ExecCMD("DELETE FROM Users WHERE UName='users_pw'"); }
    }
}
