// The site as Program builds it, over the test database that scripts/test.sh loads fresh
// (ConnectionStrings__Default). One host for the whole run: DataBase's cache is static.
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Logging.Abstractions;
using MySql.Data.MySqlClient;
using WebApplication1;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class Site
{
    static readonly WebApplicationFactory<Program> factory = new WebApplicationFactory<Program>();
    public static readonly Mod M = new Mod(NullLogger.Instance);
    // Starts the host first: Startup sets DataBase.strCon, which M needs even in the first test.
    static Site() => factory.CreateClient();

    public static HttpClient Client(string user = null, string password = null)
    {
        HttpClient c = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        if (user != null)
            Assert.Equal("Index", Post(c, "/Admin/LogonConf", "User", user, "Password", password).Headers.Location.ToString());
        return c;
    }

    public static HttpClient Admin() => Client("admin", "admin");

    // A user with the given level in each of the ten areas (Custom .. Survey), password "pw".
    public static HttpClient User(string name, params int[] levels)
    {
        M.ExecCMD("DELETE FROM Users WHERE UName=@u", new MySqlParameter("@u", name));
        var form = new List<string> { "OUser", "", "User", name, "Password", "pw" };
        string[] areas = { "Custom", "Events", "News", "NewsCat", "PageCat", "EUsers", "Upload", "HOpt", "API", "Survey" };
        for (int i = 0; i < areas.Length; i++)
            form.AddRange(new[] { areas[i], levels[i].ToString() });
        Post(Admin(), "/Admin/UserConf", form.ToArray());
        return Client(name, "pw");
    }

    public static HttpResponseMessage Post(HttpClient c, string url, params string[] fields)
    {
        var form = new List<KeyValuePair<string, string>>();
        for (int i = 0; i < fields.Length; i += 2)
            form.Add(new KeyValuePair<string, string>(fields[i], fields[i + 1]));
        return c.PostAsync(url, new FormUrlEncodedContent(form)).Result;
    }

    public static string Get(HttpClient c, string url) => c.GetStringAsync(url).Result;

    public static DataRowCollection Rows(string sql, params MySqlParameter[] parameters)
    {
        DataSet ds = new DataSet();
        M.FillDS(sql, ds, parameters);
        return ds.Tables[0].Rows;
    }
}
