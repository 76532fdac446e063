using Microsoft.AspNetCore.Mvc;
using System;
using System.Data;
using Microsoft.Extensions.Logging;
using MySql.Data.MySqlClient;

namespace WebApplication1.Controllers
{
    public class HomeController : Controller
    {
        private ILogger _logger;

        public HomeController(ILogger<HomeController> logger)
        {
            _logger = logger;
        }

        public IActionResult NewsArticle(int ID)
        {
            Mod m = new Mod(_logger);
            DataSet ds = new DataSet();
            m.FillDS("SELECT * FROM News WHERE ID=@id", ds, new MySqlParameter("@id", ID));

            ViewData["NewsName"] = ds.Tables[0].Rows[0].ItemArray[1];
            ViewData["NewsText"] = ds.Tables[0].Rows[0].ItemArray[2];
            ViewData["NewsDate"] = DateTime.Parse(ds.Tables[0].Rows[0].ItemArray[3].ToString()).ToShortDateString();
            return View();
        }

        public IActionResult CalendarEvent(int ID)
        {
            Mod m = new Mod(_logger);
            DataSet ds = new DataSet();
            m.FillDS("SELECT * FROM Event WHERE ID=@id", ds, new MySqlParameter("@id", ID));

            ViewData["Event Name"] = ds.Tables[0].Rows[0].ItemArray[3];
            ViewData["Event Date"] = DateTime.Parse(ds.Tables[0].Rows[0].ItemArray[1].ToString()).ToShortDateString();
            ViewData["Event Time"] = DateTime.Parse(ds.Tables[0].Rows[0].ItemArray[2].ToString()).ToShortTimeString();
            ViewData["Event Text"] = ds.Tables[0].Rows[0].ItemArray[4];
            return View();
        }

        public IActionResult CalendarRecEvent(int ID)
        {
            Mod m = new Mod(_logger);
            DataSet ds = new DataSet();
            m.FillDS("SELECT * FROM RecEvent WHERE ID=@id", ds, new MySqlParameter("@id", ID));

            ViewData["Event Name"] = ds.Tables[0].Rows[0].ItemArray[3];
            ViewData["Start Date"] = DateTime.Parse(ds.Tables[0].Rows[0].ItemArray[1].ToString()).ToShortDateString();
            ViewData["End Date"] = DateTime.Parse(ds.Tables[0].Rows[0].ItemArray[2].ToString()).ToShortDateString();
            ViewData["Event Time"] = DateTime.Parse(ds.Tables[0].Rows[0].ItemArray[8].ToString()).ToShortTimeString();
            ViewData["Event Text"] = ds.Tables[0].Rows[0].ItemArray[4];
            return View();
        }
    }
}
