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

        // The emailed survey link: shows the survey (GET) or stores the answer (POST) when the
        // address was invited, its token matches, it has not answered yet and the survey is open.
        public IActionResult Survey(int ID = -1, string Email = "", string Token = "")
        {
            Mod m = new Mod(_logger);
            DataSet ds = new DataSet();
            DataSet dssurv = new DataSet();

            m.FillDS("SELECT * FROM SurveyResponse WHERE SurveyID=@id AND Email=@email", ds, new MySqlParameter("@id", ID), new MySqlParameter("@email", Email));
            m.FillDS("SELECT * FROM Survey WHERE ID=@id", dssurv, new MySqlParameter("@id", ID));

            if (ds.Tables[0].Rows.Count == 0 || dssurv.Tables[0].Rows.Count == 0 || Encrypt.DecryptString(ds.Tables[0].Rows[0].ItemArray[2].ToString(), ks4, iv4) != Token)
                ViewData["Error"] = "This survey link is not valid.";
            else if (ds.Tables[0].Rows[0].ItemArray[3].ToString() != "")
                ViewData["Error"] = "This survey has already been answered.";
            else if ((DateTime)dssurv.Tables[0].Rows[0].ItemArray[4] < DateTime.Today)
                ViewData["Error"] = "This survey has expired.";
            else
            {
                ViewData["Title"] = dssurv.Tables[0].Rows[0].ItemArray[1];
                ViewData["Questions"] = dssurv.Tables[0].Rows[0].ItemArray[2];
                ViewData["Answers"] = dssurv.Tables[0].Rows[0].ItemArray[3];
                ViewData["Expires"] = dssurv.Tables[0].Rows[0].ItemArray[4];

                if (Request.Method == "POST")
                {
                    string answer = "";
                    string[] qs = dssurv.Tables[0].Rows[0].ItemArray[2].ToString().Split("|");
                    for (int i = 0; i < qs.Length - 1; i++)
                        answer += m.SurveyStringNoSQL(Request.Form["q" + i].ToString()) + "|";

                    m.ExecCMD("UPDATE SurveyResponse SET Answer=@answer WHERE SurveyID=@id AND Email=@email", new MySqlParameter("@answer", Encrypt.EncryptString(answer, ks5, iv5)), new MySqlParameter("@id", ID), new MySqlParameter("@email", Email));
                    ViewData["Done"] = true;
                }
            }

            return View();
        }

        // Placeholder values: supply the deployment's own keys and IVs.
        byte[] iv4 = new byte[16];
        byte[] iv5 = new byte[16];

        byte[] ks4 = new byte[32];
        byte[] ks5 = new byte[32];
    }
}
