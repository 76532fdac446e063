/*
 * Starts the web app: Main builds a Kestrel host rooted at the working directory with Startup and
 * runs it until shutdown. CreateWebHostBuilder gives a default builder with console-only logging.
 */
using System;
using System.IO;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace WebApplication1
{
  public class Program
  {
    public static void Main(string[] args)
    {
        var host = new WebHostBuilder()
            .UseKestrel()
            .UseContentRoot(Directory.GetCurrentDirectory())
            .UseEnvironment(System.Environment.OSVersion.VersionString)
            .UseStartup<Startup>()
            .Build();

        host.Run();
    }


    public static IWebHostBuilder CreateWebHostBuilder(string[] args) =>
        WebHost.CreateDefaultBuilder(args)
            .ConfigureLogging(logging =>
            {
                logging.ClearProviders();
                logging.AddConsole();
            })
            .UseStartup<Startup>();
}
}
