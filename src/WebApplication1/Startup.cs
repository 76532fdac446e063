using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MySql.Data.MySqlClient;

namespace WebApplication1
{
    public class Startup
    {
        public Startup(IWebHostEnvironment env)
        {
            // appsettings.json, then environment variables (ConnectionStrings__Default, Host) over it.
            IConfiguration config = new ConfigurationBuilder()
                .SetBasePath(env.ContentRootPath)
                .AddJsonFile("appsettings.json")
                .AddEnvironmentVariables()
                .Build();
            DataBase.strCon = config.GetConnectionString("Default");
            DataBase.host = config["Host"];
        }

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddLogging(logging => logging.AddConsole());
            services.AddControllersWithViews();
        }

        public void Configure(IApplicationBuilder app, ILoggerFactory loggerFactory)
        {
            Mod m = new Mod(loggerFactory.CreateLogger<Mod>());
            m.Refresh();

            app.UseStaticFiles();
            // Every request that is not a static file goes into Traffic (read by the Traffic page).
            app.Use(async (context, next) =>
            {
                m.ExecCMD("INSERT INTO Traffic (Clock, IPAddr, Path, Agent) VALUES (@c, @i, @p, @a)",
                    new MySqlParameter("@c", DateTime.Now), new MySqlParameter("@i", context.Connection.RemoteIpAddress?.ToString()),
                    new MySqlParameter("@p", context.Request.Path.ToString()), new MySqlParameter("@a", context.Request.Headers["User-Agent"].ToString()));
                await next(context);
            });
            app.UseRouting();
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllerRoute("default", "{controller=Admin}/{action=Index}/{id?}");
                // The six feeds Mod.Refresh builds, at the addresses they name.
                var feeds = new Dictionary<string, Func<string>>
                {
                    ["/News.rss"] = () => DataBase.rssNews,
                    ["/NewsSpanish.rss"] = () => DataBase.rssNewsSpanish,
                    ["/NewsVietnamese.rss"] = () => DataBase.rssNewsVietnamese,
                    ["/Calendar.rss"] = () => DataBase.rssCalendar,
                    ["/CalendarSpanish.rss"] = () => DataBase.rssCalendarSpanish,
                    ["/CalendarVietnamese.rss"] = () => DataBase.rssCalendarVietnamese,
                };
                foreach (var feed in feeds)
                    endpoints.MapGet(feed.Key, context =>
                    {
                        context.Response.ContentType = "application/rss+xml; charset=utf-8";
                        return context.Response.WriteAsync(feed.Value());
                    });
            });
        }
    }
}
