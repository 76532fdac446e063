/*
 * Runs the site's administration area as an MVC controller: a sign-in and lockout check runs
 * before every action, then the actions read and write users, pages, news, calendar events,
 * surveys, home-page settings and mail settings through Mod queries. OnActionExecuting lets Logon
 * and LogonConf through and counts the client IP's recent IPLog failures. It then matches the user
 * and token cookies against the Users row, applies the per-area permission column, and on success
 * moves the session expiry and both cookies 30 minutes ahead. LogonConf issues the token and Logon
 * with Logoff replaces it, so a session lives only between those two calls. In the news, calendar,
 * page and survey actions, a permission of 1 admits a user to the area, while opening, editing or
 * deleting an item another user authored needs 2 or more. The encryption byte arrays at the end
 * pair up by kind of stored secret.
 */
using Microsoft.AspNetCore.Mvc;
using System.IO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Mail;
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc.Filters;

namespace WebApplication1.Controllers
{
    /// <summary>
    /// Every public action below is guarded by OnActionExecuting. The positional ItemArray reads
    /// throughout depend on the column order that SELECT * returns for each table, so reordering a
    /// table's columns changes which value each index picks up.
    /// </summary>
    public class AdminController : Controller
    {
        /// <summary>
        /// Handed to every Mod instance and, as ViewData["Logger"], to several views.
        /// </summary>
        private ILogger _logger;
        /// <summary>
        /// Supplies WebRootPath. Uploads are written under its content folder, and several views
        /// receive that folder as FilePath.
        /// </summary>
        private IHostingEnvironment _env;

        public AdminController(ILogger<AdminController> logger, IHostingEnvironment env)
        {
            _logger = logger;
            _env = env;
        }

        /// <summary>
        /// Runs before each action of this controller. Only the path at the end of the permission
        /// checks calls base.OnActionExecuting. Any exception raised inside the checks is logged
        /// and becomes a redirect to the logon page. Examples are a missing Users row, a permission
        /// column that is not an Int32, or an unparsable Expires value.
        /// </summary>
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            DataSet ds = new DataSet();

            // Start of the lockout window. Only failures logged in the last four hours count, so
            // at 15:00 the query selects IPLog rows from 11:00 onward.
            DateTime t = DateTime.Now;
            t = t.AddHours(-4);

            // Logged before the Logon exemption below, so requests for the sign-in page and its
            // form post are logged with IP and User-Agent too.
            _logger.LogInformation("[" + System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToLongTimeString() + "] Start Admin Logon Check...  -  " + HttpContext.Connection.RemoteIpAddress + " - " + Request.Headers["User-Agent"]);

            try
            {
                Mod m = new Mod(_logger);
                // Logon and LogonConf are compared after ToLower, so any casing matches. For those
                // two actions the try body is skipped, no Result is set, and the action runs
                // without cookies.
                if (filterContext.ActionDescriptor.RouteValues["action"].ToLower() != "logon" && filterContext.ActionDescriptor.RouteValues["action"].ToLower() != "logonconf")
                {
                    // Selects this IP's failed attempts since t. The H format gives an unpadded
                    // 24-hour hour, the same format used when rows are written to IPLog below and
                    // in LogonConf.
                    m.FillDS("SELECT * FROM IPLog WHERE IPAddr='" + HttpContext.Connection.RemoteIpAddress + "' AND Clock>=convert('" + t.ToString("yyyy-MM-dd H:mm:ss") + "',datetime)", ds);

                    // More than five rows locks the IP, so the sixth failure inside the window
                    // triggers the lock. The test runs before the cookie check, so even a valid
                    // session is turned away while the IP is locked.
                    if(ds.Tables[0].Rows.Count > 5)
                    {
                        _logger.LogInformation("[" + System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToLongTimeString() + "] Access Denied - IP Address Locked - Admin Logon Check -  " + HttpContext.Connection.RemoteIpAddress + " - " + Request.Headers["User-Agent"]);
                        Response.Redirect("/Admin/Logon?Locked=true");
                        // Response.Redirect alone would not stop the action. Assigning
                        // filterContext.Result is what keeps the action from executing, which is
                        // why every denial path sets it.
                        filterContext.Result = new RedirectResult("/Admin/Logon?Locked=true");
                        return;
                    }

                    // Both cookies are required. If either is absent, the else branch logs the
                    // denial and the shared code after this if/else sets the Result.
                    if (Request.Cookies["user"] != null && Request.Cookies["token"] != null)
                    {
                        DataSet users = new DataSet();
                        m.FillDS("SELECT * FROM Users WHERE UName='" + m.SQLString(Request.Cookies["user"]) + "'", users);

                        // No Users row matches the cookie name. This branch only redirects, and
                        // the Result is set by the shared denial further down.
                        if (users.Tables[0].Rows.Count < 1)
                        {
                            _logger.LogInformation("[" + System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToLongTimeString() + "] Access Denied - User not Found - Admin Logon Check -  " + HttpContext.Connection.RemoteIpAddress + " - " + Request.Headers["User-Agent"]);
                            Response.Redirect("/Admin/logon");
                        }
                        else
                        {
                            // Column 2 holds the stored token, decrypted with ks2/iv2 and compared
                            // with the token cookie. Column 3 holds the session expiry. A mismatch
                            // or an expiry already past denies access.
                            if (Encrypt.DecryptString(users.Tables[0].Rows[0].ItemArray[2].ToString(), ks2, iv2) != Request.Cookies["token"] || DateTime.Parse(users.Tables[0].Rows[0].ItemArray[3].ToString()) < DateTime.Now)
                            {
                                _logger.LogInformation("[" + System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToLongTimeString() + "] Access Denied - Invalid Token - Admin Logon Check -  " + HttpContext.Connection.RemoteIpAddress + " - " + Request.Headers["User-Agent"]);
                                // A bad or expired token is recorded as an IPLog failure, so
                                // repeated stale-cookie requests count toward the five-failure
                                // lockout as well.
                                m.ExecCMD("INSERT INTO IPLog VALUES ('" + HttpContext.Connection.RemoteIpAddress + "', '" + DateTime.Now.ToString("yyyy-MM-dd H:mm:ss") + "')");
                                Response.Redirect("/Admin/logon");
                            }
                            else
                            {
                                // Takes the bare method name from the display name. For a display
                                // name such as "WebApplication1.Controllers.AdminController.News
                                // (WebApplication1)", splitting on dots leaves "News
                                // (WebApplication1)", and splitting on the space leaves "News".
                                // Unlike the Logon test above, the comparisons below are
                                // case-sensitive.
                                string method = filterContext.ActionDescriptor.DisplayName;
                                string[] arrMeth = method.Split(".");
                                string action = arrMeth[arrMeth.Length - 1].Split(" ")[0];


                                // Each block maps a group of actions to one Users permission
                                // column: 4 pages, 5 calendar, 6 news, 7 news categories, 8 page
                                // categories, 9 users, 10 upload, 11 home options, 12 mail
                                // settings, 13 surveys. A value below 1 sends the user to Index
                                // with NoAccess. Actions not named in any group, such as Index,
                                // Traffic or ChangePassword, need only a valid session.
                                if (action == "Custom" || action == "CustomConf" || action == "CustomDel")
                                {
                                    if ((Int32)users.Tables[0].Rows[0].ItemArray[4] < 1)
                                    {
                                        Response.Redirect("/Admin/Index?NoAccess=true");
                                        filterContext.Result = new RedirectResult("/Admin/Index?NoAccess=true");
                                        Dispose();
                                        return;
                                    }
                                }

                                if (action == "Calendar" || action == "CalendarConf" || action == "CalendarDel" || action == "CalendarEvent" || action == "CalendarRecEvent" || action == "CalendarRecConf" || action == "CalendarRecDel")
                                {
                                    if ((Int32)users.Tables[0].Rows[0].ItemArray[5] < 1)
                                    {
                                        Response.Redirect("/Admin/Index?NoAccess=true");
                                        filterContext.Result = new RedirectResult("/Admin/Index?NoAccess=true");
                                        Dispose();
                                        return;
                                    }
                                }

                                if (action == "News" || action == "NewsArticle" || action == "NewsConf" || action == "NewsDel")
                                {
                                    if ((Int32)users.Tables[0].Rows[0].ItemArray[6] < 1)
                                    {
                                        Response.Redirect("/Admin/Index?NoAccess=true");
                                        filterContext.Result = new RedirectResult("/Admin/Index?NoAccess=true");
                                        Dispose();
                                        return;
                                    }
                                }

                                if (action == "NewsCategories" || action == "NewsCatConf")
                                {
                                    if ((Int32)users.Tables[0].Rows[0].ItemArray[7] < 1)
                                    {
                                        Response.Redirect("/Admin/Index?NoAccess=true");
                                        filterContext.Result = new RedirectResult("/Admin/Index?NoAccess=true");
                                        Dispose();
                                        return;
                                    }
                                }

                                if (action == "PageCat" || action == "PageCatConf")
                                {
                                    if ((Int32)users.Tables[0].Rows[0].ItemArray[8] < 1)
                                    {
                                        Response.Redirect("/Admin/Index?NoAccess=true");
                                        filterContext.Result = new RedirectResult("/Admin/Index?NoAccess=true");
                                        Dispose();
                                        return;
                                    }
                                }

                                // User management is gated only by column 9 here. The user actions
                                // below do no per-user check of their own.
                                if (action == "Users" || action == "UserConf" || action == "UserDetails" || action == "UserDel")
                                {
                                    if ((Int32)users.Tables[0].Rows[0].ItemArray[9] < 1)
                                    {
                                        Response.Redirect("/Admin/Index?NoAccess=true");
                                        filterContext.Result = new RedirectResult("/Admin/Index?NoAccess=true");
                                        Dispose();
                                        return;
                                    }
                                }

                                // Covers both the upload page and the UploadFile post that writes
                                // files to disk.
                                if (action == "Upload" || action == "UploadFile")
                                {
                                    if ((Int32)users.Tables[0].Rows[0].ItemArray[10] < 1)
                                    {
                                        Response.Redirect("/Admin/Index?NoAccess=true");
                                        filterContext.Result = new RedirectResult("/Admin/Index?NoAccess=true");
                                        Dispose();
                                        return;
                                    }
                                }

                                if (action == "HomeOpt" || action == "HomeConf")
                                {
                                    if ((Int32)users.Tables[0].Rows[0].ItemArray[11] < 1)
                                    {
                                        Response.Redirect("/Admin/Index?NoAccess=true");
                                        filterContext.Result = new RedirectResult("/Admin/Index?NoAccess=true");
                                        Dispose();
                                        return;
                                    }
                                }

                                // Covers the page that shows the decrypted mail settings and the
                                // post that saves them.
                                if (action == "API" || action == "APIConf")
                                {
                                    if ((Int32)users.Tables[0].Rows[0].ItemArray[12] < 1)
                                    {
                                        Response.Redirect("/Admin/Index?NoAccess=true");
                                        filterContext.Result = new RedirectResult("/Admin/Index?NoAccess=true");
                                        Dispose();
                                        return;
                                    }
                                }

                                // SurveyStart and SurveyRemind are in this group, so sending
                                // survey mail requires survey permission of at least 1.
                                if (action == "Survey" || action == "Surveys" || action == "SurveyStart" || action == "SurveyRemind" || action == "SurveyResults" || action == "SurveyConf" || action == "SurveyAudit")
                                {
                                    if ((Int32)users.Tables[0].Rows[0].ItemArray[13] < 1)
                                    {
                                        Response.Redirect("/Admin/Index?NoAccess=true");
                                        filterContext.Result = new RedirectResult("/Admin/Index?NoAccess=true");
                                        Dispose();
                                        return;
                                    }
                                }
                                _logger.LogInformation("[" + System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToLongTimeString() + "] Access Granted - Admin Logon Check -  " + HttpContext.Connection.RemoteIpAddress + " - " + Request.Headers["User-Agent"]);
                                // Sliding session: each permitted request moves Users.Expires and
                                // both cookie lifetimes to 30 minutes from now. The token value
                                // itself stays the same, so a session ends only after 30 idle
                                // minutes or a logoff.
                                DateTime e = DateTime.Now;
                                e = e.AddMinutes(30);
                                m.ExecCMD("UPDATE Users SET Expires='" + e.ToString("yyyy-MM-dd H:mm:ss") + "' WHERE UName='" + m.SQLString(Request.Cookies["user"]) + "'");
                                CookieOptions option = new CookieOptions();
                                option.Expires = DateTime.Now.AddMinutes(30);
                                Response.Cookies.Append("token", Request.Cookies["token"], option);
                                Response.Cookies.Append("user", Request.Cookies["user"], option);
                                // The only path that lets a guarded action run. The return skips
                                // the shared denial below.
                                base.OnActionExecuting(filterContext);
                                return;
                            }
                        }
                    }
                    else
                    {
                        _logger.LogInformation("[" + System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToLongTimeString() + "] Access Denied - Null Cookie - Admin Logon Check -  " + HttpContext.Connection.RemoteIpAddress + " - " + Request.Headers["User-Agent"]);
                        Response.Redirect("/Admin/logon");
                    }
                    // Shared denial for the missing-user, bad-token and missing-cookie cases,
                    // which issued only Response.Redirect above.
                    filterContext.Result = new RedirectResult("/Admin/logon");
                    Dispose();
                    return;
                }
            }
            catch (Exception ex)
            {
                // The exception's message and stack trace go to the log together with the client
                // details, and the request is denied.
                _logger.LogInformation("[" + System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToLongTimeString() + "] Admin Logon Check Error  -  " + ex.Message + " - " + ex.StackTrace + " - " + HttpContext.Connection.RemoteIpAddress + " - " + Request.Headers["User-Agent"]);
                Response.Redirect("/Admin/logon");
                filterContext.Result = new RedirectResult("/Admin/logon");
            }
        }

        /// <summary>
        /// Receives the flags from the NoAccess redirects issued by the filter and the NoAdmin
        /// redirects issued by the per-item author checks, and passes them to the view.
        /// </summary>
        public IActionResult Index(bool NoAccess, bool NoAdmin)
        {
            ViewData["NoAccess"] = NoAccess;
            ViewData["NoAdmin"] = NoAdmin;
            return View();
        }

        /// <summary>
        /// Gives the results view the survey ID, the logger and the ks5/iv5 pair. Only this view
        /// and the audit view receive that pair.
        /// </summary>
        public IActionResult SurveyResults(int ID)
        {
            ViewData["ID"] = ID;
            ViewData["Logger"] = _logger;
            ViewData["KS5"] = ks5;
            ViewData["IV5"] = iv5;
            return View();
        }

        /// <summary>
        /// Passes the same data as SurveyResults, for the audit view.
        /// </summary>
        public IActionResult SurveyAudit(int ID)
        {
            ViewData["ID"] = ID;
            ViewData["Logger"] = _logger;
            ViewData["KS5"] = ks5;
            ViewData["IV5"] = iv5;
            return View();
        }

        public IActionResult Surveys()
        {
            ViewData["Logger"] = _logger;
            return View();
        }

        /// <summary>
        /// Starts a survey by mailing each board address a personal link. It does so only when the
        /// survey has no SurveyResponse rows yet. Otherwise Running is set to true and nothing is
        /// inserted or sent, so a second call does not mail anyone twice.
        /// </summary>
        public IActionResult SurveyStart(int ID = -1)
        {
            string email;
            string token;
            string link;
            DataSet ds = new DataSet();
            DataSet dsapi = new DataSet();
            DataSet dssurv = new DataSet();

            Mod m = new Mod(_logger);
            m.FillDS("SELECT * FROM SurveyResponse WHERE SurveyID=" + ID, ds);

            m.FillDS("SELECT * FROM API", dsapi);

            m.FillDS("SELECT * FROM Survey WHERE ID=" + ID, dssurv);

            // Recipients come from column 5 of the first API row, separated by semicolons, so two
            // entries joined by one semicolon give two recipients.
            string[] emails = dsapi.Tables[0].Rows[0].ItemArray[5].ToString().Split(";");

            if (ds.Tables[0].Rows.Count == 0)
            {
                for (int i = 0; i < emails.Length; i++)
                {
                    email = emails[i];
                    token = Encrypt.GenerateToken();
                    // The response row is inserted before the mail is attempted. It holds the
                    // token encrypted with ks4/iv4 and an empty answer. An address whose send
                    // fails therefore still has a pending row, which SurveyRemind picks up later.
                    m.ExecCMD("INSERT INTO SurveyResponse VALUES ('" + ID + "', '" + m.SQLString(email) + "', '" + Encrypt.EncryptString(token, ks4, iv4) + "', '')");

                    try
                    {
                        // The link carries the plain token, while the database keeps only the
                        // encrypted copy. SurveyRemind decrypts that copy to rebuild the same
                        // link.
                        link = "https://" + Request.Host + "/Home/Survey?ID=" + ID + "&Email=" + email + "&Token=" + token;

                        string html = @"<h2>New Survey from " + DataBase.host + "</h2>";

                        html += "<h3>" + dssurv.Tables[0].Rows[0].ItemArray[1] + "</h3>";
                        html += "<h4>Survey Expires: " + dssurv.Tables[0].Rows[0].ItemArray[4] + "</h4><br />";
                        html += "You still have not completed this survey yet. Please complete the survey by clicking the link below.<br /><br />";
                        html += "<a href='" + link + "'>" + link + "</a>";

                        using SmtpClient client = new SmtpClient(dsapi.Tables[0].Rows[0].ItemArray[1].ToString(), 587);
                        // The SMTP host is API column 1, on port 587 with SSL. The login is the
                        // from address in column 2, and the password is column 4 decrypted with
                        // ks3/iv3, the pair APIConf encrypts it with.
                        client.UseDefaultCredentials = false;
                        client.Credentials = new NetworkCredential(dsapi.Tables[0].Rows[0].ItemArray[2].ToString(), Encrypt.DecryptString(dsapi.Tables[0].Rows[0].ItemArray[4].ToString(), ks3, iv3));
                        client.EnableSsl = true;

                        using MailMessage mail = new MailMessage();
                        mail.From = new MailAddress(dsapi.Tables[0].Rows[0].ItemArray[2].ToString());
                        mail.To.Add(email);
                        mail.Subject = "Survey from " + DataBase.host;
                        mail.Body = html;
                        mail.IsBodyHtml = true;

                        _logger.LogInformation("[" + System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToLongTimeString() + "] Sending email link - " + email);
                        client.Send(mail);
                        // ViewData holds null for this key at first, and null plus a string yields
                        // the string. Each successfully sent address is therefore appended
                        // followed by a line break.
                        ViewData["Email"] += email + "<br />";
                    }
                    catch (Exception ex)
                    {
                        // A failed send is only logged, and the loop moves on to the next address.
                        _logger.LogWarning("[" + System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToLongTimeString() + "] Failed to send email to " + email);
                    }
                }
                // False tells the view that this call started the survey, as opposed to finding it
                // already running.
                ViewData["Running"] = false;
            }
            else
            {
                ViewData["Running"] = true;
            }

            return View();
        }

        /// <summary>
        /// Resends links for every response row of the survey whose Answer is still empty. Each
        /// link is rebuilt from the stored token decrypted with ks4/iv4, so recipients get the same
        /// link as in the first mail. Nothing is inserted, so the action can be repeated.
        /// </summary>
        public IActionResult SurveyRemind(int ID)
        {
            string email;
            string token;
            string link;
            DataSet ds = new DataSet();
            DataSet dsapi = new DataSet();
            DataSet dssurv = new DataSet();

            Mod m = new Mod(_logger);
            m.FillDS("SELECT * FROM SurveyResponse WHERE SurveyID=" + ID + " AND Answer=''", ds);

            m.FillDS("SELECT * FROM API", dsapi);

            m.FillDS("SELECT * FROM Survey WHERE ID=" + ID, dssurv);

            string emails = "";

            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                email = ds.Tables[0].Rows[i].ItemArray[1].ToString();
                // The token is decrypted outside the try, so an exception here ends the whole
                // action instead of skipping just this address.
                token = Encrypt.DecryptString(ds.Tables[0].Rows[i].ItemArray[2].ToString(), ks4, iv4);
                try
                {
                    link = "https://" + Request.Host + "/Home/Survey?ID=" + ID + "&Email=" + email + "&Token=" + token;

                    string html = @"<h2>Survey Reminder from " + DataBase.host + "</h2>";

                    html += "<h3>" + dssurv.Tables[0].Rows[0].ItemArray[1] + "</h3>";
                    html += "<h4>Survey Expires: " + dssurv.Tables[0].Rows[0].ItemArray[4] + "</h4><br />";
                    html += "Please complete the survey by clicking the link below.<br /><br />";
                    html += "<a href='" + link + "'>" + link + "</a>";

                    using SmtpClient client = new SmtpClient(dsapi.Tables[0].Rows[0].ItemArray[1].ToString(), 587);
                    client.UseDefaultCredentials = false;
                    client.Credentials = new NetworkCredential(dsapi.Tables[0].Rows[0].ItemArray[2].ToString(), Encrypt.DecryptString(dsapi.Tables[0].Rows[0].ItemArray[4].ToString(), ks3, iv3));
                    client.EnableSsl = true;

                    using MailMessage mail = new MailMessage();
                    mail.From = new MailAddress(dsapi.Tables[0].Rows[0].ItemArray[2].ToString());
                    mail.To.Add(email);
                    mail.Subject = "Survey from " + DataBase.host;
                    mail.Body = html;
                    mail.IsBodyHtml = true;

                    _logger.LogInformation("[" + System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToLongTimeString() + "] Sending email link - " + email);
                    client.Send(mail);
                    // Only addresses whose send succeeded are listed in ViewData["Emails"] for the
                    // view.
                    emails += email + "<br />";
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("[" + System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToLongTimeString() + "] Failed to send email to " + email);
                }
            }

            ViewData["Emails"] = emails;

            return View();
        }

        public IActionResult GenKeys()
        {
            return View();
        }

        /// <summary>
        /// Reads the first Home row. Column 1 is the title, and columns 0, 2 and 3 feed the three
        /// main image entries.
        /// </summary>
        public IActionResult HomeOpt()
        {
            DataSet ds = new DataSet();
            Mod m = new Mod(_logger);
            m.FillDS("SELECT * FROM Home", ds);

            ViewData["FilePath"] = _env.WebRootPath + "/content/";
            ViewData["Title"] = ds.Tables[0].Rows[0].ItemArray[1];

            ViewData["MainImage"] = ds.Tables[0].Rows[0].ItemArray[0];
            ViewData["MainImage2"] = ds.Tables[0].Rows[0].ItemArray[2];
            ViewData["MainImage3"] = ds.Tables[0].Rows[0].ItemArray[3];

            return View();
        }

        /// <summary>
        /// Rebuilds the whole MainImage value from the posted MI fields and saves it together with
        /// Title, then calls m.Refresh.
        /// </summary>
        public IActionResult HomeConf()
        {
            ViewData["FilePath"] = _env.WebRootPath + "/content/";

            string cmd;
            Mod m = new Mod(_logger);

            cmd = "UPDATE Home SET MainImage='";

            // Scans MI1 through MI98, and each appended value is followed by a pipe. Appended
            // values a.jpg and b.jpg produce "a.jpg|b.jpg|", with a trailing separator.
            for (int i = 1; i < 99; i++)
            {
                if (Convert.ToString(Request.Form["MI" + i]) != null)
                    cmd += m.SQLString(Request.Form["MI" + i]) + "|";
            }

            cmd += "', Title='" + m.SQLString(Request.Form["Title"]) + "'";

            m.ExecCMD(cmd);
            m.Refresh();

            return View();
        }

        /// <summary>
        /// With the default empty u, no lookup happens and the view gets no user data. Otherwise
        /// the named user's row fills one ViewData entry per permission column, in the same column
        /// order the filter checks. A name with no row makes Rows[0] throw.
        /// </summary>
        public IActionResult UserDetails(string u = "")
        {
            if (u != "")
            {
                DataSet ds = new DataSet();
                Mod m = new Mod(_logger);
                m.FillDS("SELECT * FROM Users WHERE UName='" + m.SQLString(u) + "'", ds);

                ViewData["User"] = ds.Tables[0].Rows[0].ItemArray[0];
                ViewData["Custom"] = ds.Tables[0].Rows[0].ItemArray[4];
                ViewData["Events"] = ds.Tables[0].Rows[0].ItemArray[5];
                ViewData["News"] = ds.Tables[0].Rows[0].ItemArray[6];
                ViewData["NewsCat"] = ds.Tables[0].Rows[0].ItemArray[7];
                ViewData["PageCat"] = ds.Tables[0].Rows[0].ItemArray[8];
                ViewData["EUsers"] = ds.Tables[0].Rows[0].ItemArray[9];
                ViewData["Upload"] = ds.Tables[0].Rows[0].ItemArray[10];
                ViewData["HOpt"] = ds.Tables[0].Rows[0].ItemArray[11];
                ViewData["API"] = ds.Tables[0].Rows[0].ItemArray[12];
                ViewData["Survey"] = ds.Tables[0].Rows[0].ItemArray[13];
            }
            return View();
        }

        /// <summary>
        /// Deletes by name with no check beyond the filter's column 9 permission.
        /// </summary>
        public IActionResult UserDel(string u)
        {
            Mod m = new Mod(_logger);
            m.ExecCMD("DELETE FROM Users WHERE UName='" + m.SQLString(u) + "'");
            return View();
        }

        public IActionResult Users()
        {
            ViewData["Logger"] = _logger;
            return View();
        }

        /// <summary>
        /// An empty OUser field inserts a new user. Otherwise the row named OUser is updated, and
        /// the User field can rename it. Passwords are encrypted with ks/iv, the pair LogonConf and
        /// PasswordConf decrypt with.
        /// </summary>
        public IActionResult UserConf()
        {
            Mod m = new Mod(_logger);
            if (Request.Form["OUser"] == "")
                m.ExecCMD("INSERT INTO Users (PW, UName, Custom, Events, News, PageCat, NewsCat, EUsers, Upload, HomeOpt, API, Survey) VALUES ('" + Encrypt.EncryptString(Request.Form["Password"], ks, iv) + "' , '" + m.SQLString(Request.Form["User"]) + "', '" + m.SQLString(Request.Form["Custom"]) + "', '" + m.SQLString(Request.Form["Events"]) + "', '" + m.SQLString(Request.Form["News"]) + "', '" + m.SQLString(Request.Form["PageCat"]) + "', '" + m.SQLString(Request.Form["NewsCat"]) + "', '" + m.SQLString(Request.Form["EUsers"]) + "', '" + m.SQLString(Request.Form["Upload"]) + "', '" + m.SQLString(Request.Form["HOpt"]) + "', '" + m.SQLString(Request.Form["API"]) + "', '" + m.SQLString(Request.Form["Survey"]) + "')");
            else
            {
                string cmd = "UPDATE Users SET ";
                // On update, an empty Password field leaves the stored password unchanged.
                if (Request.Form["Password"] != "")
                    cmd += "PW='" + Encrypt.EncryptString(Request.Form["Password"], ks, iv) + "' , ";
                cmd += "UName='" + m.SQLString(Request.Form["User"]) + "', Custom='" + m.SQLString(Request.Form["Custom"]) + "', Events='" + m.SQLString(Request.Form["Events"]) + "', News='" + m.SQLString(Request.Form["News"]) + "', PageCat='" + m.SQLString(Request.Form["PageCat"]) + "', NewsCat='" + m.SQLString(Request.Form["NewsCat"]) + "', EUsers='" + m.SQLString(Request.Form["EUsers"]) + "', Upload='" + m.SQLString(Request.Form["Upload"]) + "', HomeOpt='" + m.SQLString(Request.Form["HOpt"]) + "', API='" + m.SQLString(Request.Form["API"]) + "', Survey='" + m.SQLString(Request.Form["Survey"]) + "'  WHERE UName='" + m.SQLString(Request.Form["OUser"]) + "'";
                m.ExecCMD(cmd);
            }
            return View();
        }

        public IActionResult ChangePassword(bool Denied = false, bool MisMatch = false)
        {
            ViewData["Denied"] = Denied;
            ViewData["MisMatch"] = MisMatch;
            return View();
        }

        /// <summary>
        /// The user comes from the user cookie, not the form. The request is Denied when that row
        /// is missing or OldPassword differs from column 1 decrypted with ks/iv. The new password
        /// is saved only when NewPassword equals ConfPassword, otherwise MisMatch. The redirects
        /// are relative and resolve against the current /Admin path.
        /// </summary>
        public IActionResult PasswordConf()
        {
            DataSet ds = new DataSet();
            Mod m = new Mod(_logger);
            m.FillDS("SELECT * FROM Users WHERE UName='" + m.SQLString(Request.Cookies["user"]) + "'", ds);
            if (ds.Tables[0].Rows.Count < 1 || Encrypt.DecryptString(ds.Tables[0].Rows[0].ItemArray[1].ToString(), ks, iv) != Request.Form["OldPassword"])
                Response.Redirect("ChangePassword?Denied=true");
            else
            {
                if (Request.Form["NewPassword"] == Request.Form["ConfPassword"])
                    m.ExecCMD("UPDATE Users SET PW='" + Encrypt.EncryptString(Request.Form["NewPassword"], ks, iv) + "' WHERE UName='" + m.SQLString(Request.Cookies["user"]) + "'");
                else
                    Response.Redirect("ChangePassword?MisMatch=true");
            }

            return View();
        }

        /// <summary>
        /// Runs without the filter's checks. With Logoff and a user cookie present, the stored
        /// token is overwritten with a fresh encrypted random one before both cookies are deleted,
        /// so a kept copy of the old token cookie no longer matches in the filter.
        /// </summary>
        public IActionResult Logon(bool Locked = false, bool Denied = false, bool Logoff = false)
        {
            if (Logoff && Request.Cookies["user"] != null)
            {
                string userToken = Encrypt.GenerateToken();

                Mod m = new Mod(_logger);

                m.ExecCMD("UPDATE Users SET Token='" + m.SQLString(Encrypt.EncryptString(userToken, ks2, iv2)) + "' WHERE UName='" + m.SQLString(Request.Cookies["user"]) + "'");
                Response.Cookies.Delete("user");
                Response.Cookies.Delete("token");
            }

            ViewData["Locked"] = Locked;
            ViewData["Denied"] = Denied;

            return View();
        }

        /// <summary>
        /// Applies the same lockout test as the filter before looking at credentials: more than
        /// five IPLog rows for this IP in four hours. A locked IP cannot sign in even with the
        /// right password.
        /// </summary>
        public IActionResult LogonConf()
        {
            DataSet ds = new DataSet();
            DataSet ds2 = new DataSet();
            Mod m = new Mod(_logger);

            m.FillDS("SELECT * FROM IPLog WHERE IPAddr='" + HttpContext.Connection.RemoteIpAddress + "' AND Clock>=convert('" + DateTime.Now.AddHours(-4).ToString("yyyy-MM-dd H:mm:ss") + "',datetime)", ds2);

            if (ds2.Tables[0].Rows.Count > 5)
            {
                Response.Redirect("Logon?Locked=true");
                return View();
            }

            m.FillDS("SELECT * FROM Users WHERE UName='" + m.SQLString(Request.Form["User"]) + "'", ds);
            // An unknown user and a wrong password take the same path. One IPLog row is added and
            // the user is sent to Logon?Denied=true, so the response does not reveal which part
            // was wrong.
            if (ds.Tables[0].Rows.Count < 1 || Encrypt.DecryptString(ds.Tables[0].Rows[0].ItemArray[1].ToString(), ks, iv) != Request.Form["Password"])
            {
                m.ExecCMD("INSERT INTO IPLog VALUES ('" + HttpContext.Connection.RemoteIpAddress + "', '" + DateTime.Now.ToString("yyyy-MM-dd H:mm:ss") + "')");
                Response.Redirect("Logon?Denied=true");
            }
            else
            {
                // A successful sign-in issues a new random token. The cookie holds it in plain
                // form, Users.Token holds it encrypted with ks2/iv2, and Expires is set 30 minutes
                // ahead; the filter later compares the two values. The user cookie takes the name
                // as stored in column 0, not the posted text.
                string userToken = Encrypt.GenerateToken();
                CookieOptions option = new CookieOptions();
                option.Expires = DateTime.Now.AddMinutes(30);
                DateTime e = DateTime.Now;
                e = e.AddMinutes(30);
                Response.Cookies.Append("user", ds.Tables[0].Rows[0].ItemArray[0].ToString(), option);
                Response.Cookies.Append("token", userToken, option);
                m.ExecCMD("UPDATE Users SET Token='" + m.SQLString(Encrypt.EncryptString(userToken, ks2, iv2)) + "', Expires='" + e.ToString("yyyy-MM-dd H:mm:ss") + "' WHERE UName='" + m.SQLString(Request.Form["User"]) + "'");
                Response.Redirect("Index");
            }

            return View();
        }

        /// <summary>
        /// Applies an edited category list posted as numbered fields 0 to 98: c{i} is the new name,
        /// ci{i} the row ID and oc{i} the previous name. An empty name deletes that category, and
        /// any other name renames it. The nc{i} fields are then inserted as new categories, and
        /// m.Refresh runs last.
        /// </summary>
        public IActionResult PageCatConf()
        {
            Mod m = new Mod(_logger);

            for (int i = 0; i < 99; i++)
            {
                if (Convert.ToString(Request.Form["c" + i]) != null)
                {
                    if (Request.Form["c" + i].ToString() == "")
                        m.ExecCMD("DELETE FROM PCat WHERE ID='" + m.SQLString(Request.Form["ci" + i]) + "'");
                    else
                    {
                        m.ExecCMD("UPDATE PCat SET NName='" + m.SQLString(Request.Form["c" + i].ToString()) + "' WHERE ID='" + m.SQLString(Request.Form["ci" + i]) + "'");
                        // Pages refer to their category by name rather than ID, so a rename must
                        // also move every page filed under the old name.
                        m.ExecCMD("UPDATE Pages SET Category='" + m.SQLString(Request.Form["c" + i].ToString()) + "' WHERE Category='" + m.SQLString(Request.Form["oc" + i]) + "'");
                    }
                }
            }

            for (int i = 0; i < 99; i++)
            {
                if (Convert.ToString(Request.Form["nc" + i]) != null)
                    m.ExecCMD("INSERT INTO PCat(NName) VALUES('" + m.SQLString(Request.Form["nc" + i].ToString()) + "')");
            }

            m.Refresh();

            return View();
        }

        /// <summary>
        /// Uses the same numbered-field scheme as PageCatConf, but for NCat, and rewrites News.NCat
        /// when a category is renamed.
        /// </summary>
        public IActionResult NewsCatConf()
        {
            Mod m = new Mod(_logger);

            for (int i = 0; i < 99; i++)
            {
                if (Convert.ToString(Request.Form["c" + i]) != null)
                {
                    if (Request.Form["c" + i].ToString() == "")
                        m.ExecCMD("DELETE FROM NCat WHERE ID='" + m.SQLString(Request.Form["ci" + i]) + "'");
                    else
                    {
                        m.ExecCMD("UPDATE NCat SET NName='" + m.SQLString(Request.Form["c" + i].ToString()) + "' WHERE ID='" + m.SQLString(Request.Form["ci" + i]) + "'");
                        m.ExecCMD("UPDATE News SET NCat='" + m.SQLString(Request.Form["c" + i].ToString()) + "' WHERE NCat='" + m.SQLString(Request.Form["oc" + i]) + "'");
                    }
                }
            }

            for (int i = 0; i < 99; i++)
            {
                if (Convert.ToString(Request.Form["nc" + i]) != null)
                    m.ExecCMD("INSERT INTO NCat(NName) VALUES('" + m.SQLString(Request.Form["nc" + i].ToString()) + "')");
            }

            m.Refresh();

            return View();
        }

        public IActionResult PageCat()
        {
            ViewData["Logger"] = _logger;
            return View();
        }

        public IActionResult NewsCategories()
        {
            ViewData["Logger"] = _logger;
            return View();
        }

        /// <summary>
        /// Saves a survey from the form. ID -1 inserts a new survey with the cookie user as author,
        /// and a larger ID updates that survey. When the survey's author (column 6) differs from
        /// the cookie user, survey permission of at least 2 is required, otherwise the user gets
        /// NoAdmin.
        /// </summary>
        public IActionResult SurveyConf()
        {
            int i;
            int j;
            string cmd;
            string ans = "";
            string qs = "";

            Mod m = new Mod(_logger);
            DataSet ds = new DataSet();
            DataSet ds2 = new DataSet();
            m.FillDS("SELECT * FROM Survey WHERE ID='" + m.SQLString(Request.Form["ID"]) + "'", ds);

            // Because of the &&, the author column is read only when ID is above -1. For a new
            // survey, the empty result of the query above is never indexed.
            if(Convert.ToInt32(Request.Form["ID"]) > -1 && ds.Tables[0].Rows[0].ItemArray[6].ToString() != Request.Cookies["user"])
            {
                m.FillDS("SELECT * FROM Users WHERE UName='" + m.SQLString(Request.Cookies["user"]) + "'", ds2);

                if ((Int32)ds2.Tables[0].Rows[0].ItemArray[13] < 2)
                {
                    Response.Redirect("/Admin/Index?NoAdmin=True");
                    return View();
                }
            }

            // Questions are joined with a pipe. Each question's answers, scanned at indexes 0 to
            // 8, are joined with a tilde and closed with a pipe. A question Color? whose appended
            // answers are Red and Blue contributes "Color?|" to qs and "Red~Blue~|" to ans, so the
            // nth pipe group of ans belongs to the nth question.
            for (i = 0; i < 99; i++)
            {
                if (Convert.ToString(Request.Form["q" + i]) != null)
                {
                    qs += Request.Form["q" + i] + "|";

                    for (j = 0; j < 9; j++)
                    {
                        if (Convert.ToString(Request.Form["a" + i + "|" + j]) != null)
                            ans += Request.Form["a" + i + "|" + j] + "~";
                    }

                    ans += "|";
                }
            }

            // Exp is reparsed and stored as yyyy-MM-dd. An unparsable date throws before anything
            // is written.
            if (Convert.ToInt32(Request.Form["ID"]) > -1)
                cmd = "UPDATE Survey SET SName='" + m.SQLString(Request.Form["Title"]) + "', Questions ='" + m.SQLString(qs) + "',  Answers='" + m.SQLString(ans) + "',  Expires='" + m.SQLString(DateTime.Parse(Request.Form["Exp"]).ToString("yyyy-MM-dd")) + "',  Private='" + m.SQLString(Request.Form["Private"]) + "' WHERE ID='" + m.SQLString(Request.Form["ID"]) + "'";
            else
                cmd = "INSERT INTO Survey (SName, Questions, Answers, Expires, Private, Author) VALUES ('" + m.SQLString(Request.Form["Title"]) + "', '" + m.SQLString(qs) + "', '" + m.SQLString(ans) + "', '" + m.SQLString(DateTime.Parse(Request.Form["Exp"]).ToString("yyyy-MM-dd")) + "', '" + m.SQLString(Request.Form["Private"]) + "', '" + m.SQLString(Request.Cookies["user"]) + "')";

            m.ExecCMD(cmd);

            return View();
        }

        /// <summary>
        /// Loads a survey for editing, while ID -1 shows an empty form. Opening another author's
        /// survey needs survey permission 2 or more, the same rule SurveyConf applies when saving.
        /// </summary>
        public IActionResult Survey(int ID = -1)
        {
            if (ID > -1)
            {
                Mod m = new Mod(_logger);
                DataSet ds = new DataSet();
                DataSet ds2 = new DataSet();

                m.FillDS("SELECT * FROM Survey WHERE ID=" + ID, ds);

                if(ds.Tables[0].Rows[0].ItemArray[6].ToString() != Request.Cookies["user"])
                {
                    m.FillDS("SELECT * FROM Users WHERE UName='" + m.SQLString(Request.Cookies["user"]) + "'", ds2);

                    if((Int32)ds2.Tables[0].Rows[0].ItemArray[13] < 2)
                    {
                        Response.Redirect("/Admin/Index?NoAdmin=True");
                        return Redirect("/Admin/Index?NoAdmin=True");
                    }
                }

                ViewData["Title"] = ds.Tables[0].Rows[0].ItemArray[1];
                ViewData["Questions"] = ds.Tables[0].Rows[0].ItemArray[2];
                ViewData["Answers"] = ds.Tables[0].Rows[0].ItemArray[3];
                ViewData["Expires"] = ds.Tables[0].Rows[0].ItemArray[4];
                ViewData["Private Survey"] = ds.Tables[0].Rows[0].ItemArray[5];
                ViewData["Author"] = ds.Tables[0].Rows[0].ItemArray[6];
            }
            ViewData["ID"] = ID;

            return View();
        }

        /// <summary>
        /// Passes the page number, the category filter and the search text to the view together
        /// with the logger.
        /// </summary>
        public IActionResult News(int P = 1, string C = "")
        {
            ViewData["Page"] = P;
            ViewData["Category"] = C;
            // Request.Form is read only when the request has form content, because it throws
            // otherwise. A plain GET leaves Search empty.
            if (Request.HasFormContentType)
                ViewData["Search"] = Request.Form["Search"].ToString();
            else
                ViewData["Search"] = "";
            ViewData["Logger"] = _logger;
            return View();
        }

        /// <summary>
        /// Copies NCat column 1 into a fixed 100-slot array, and unused slots stay null. With an ID
        /// the article is loaded. A user whose news permission (column 6) is below 2 may open it
        /// only as its author (News column 5).
        /// </summary>
        public IActionResult NewsArticle(int ID = -1)
        {
            string[] newsCat = new string[100];
            int i;

            Mod m = new Mod(_logger);

            DataSet dsNewsCat = new DataSet();
            m.FillDS("SELECT * FROM NCat", dsNewsCat);
            for (i = 0; i <= dsNewsCat.Tables[0].Rows.Count - 1; i++)
            {
                newsCat[i] = dsNewsCat.Tables[0].Rows[i].ItemArray[1].ToString();
            }

            ViewData["Categories"] = newsCat;

            DataSet ds = new DataSet();
            if (ID > -1)
            {
                m.FillDS("SELECT * FROM News WHERE ID=" + ID, ds);

                DataSet ds2 = new DataSet();
                m.FillDS("SELECT * FROM Users WHERE UName='" + m.SQLString(Request.Cookies["user"]) + "'", ds2);

                if ((Int32)ds2.Tables[0].Rows[0].ItemArray[6] < 2 && ds.Tables[0].Rows[0].ItemArray[5].ToString() != Request.Cookies["user"])
                {
                    Response.Redirect("/Admin/Index?NoAdmin=true");
                    return Redirect("/Admin/Index?NoAdmin=true");
                }

                ViewData["NewsName"] = ds.Tables[0].Rows[0].ItemArray[1];
                ViewData["NewsText"] = ds.Tables[0].Rows[0].ItemArray[2];
                // The stored date is reparsed and shown as a short date in the current culture.
                ViewData["NewsDate"] = DateTime.Parse(ds.Tables[0].Rows[0].ItemArray[3].ToString()).ToShortDateString();
                ViewData["NewsCat"] = ds.Tables[0].Rows[0].ItemArray[4];
            }

            ViewData["FilePath"] = _env.WebRootPath + "/content/";

            ViewData["NewsID"] = ID;
            
            return View();
        }

        /// <summary>
        /// A NewsID above -1 updates that article after the same author-or-level-2 check as
        /// NewsArticle. Otherwise a new article is inserted with the cookie user as author. Both
        /// paths stamp NDate with today's date, so editing an article moves its date, and both end
        /// with m.Refresh.
        /// </summary>
        public IActionResult NewsConf()
        {
            Mod m = new Mod(_logger);
            if (Convert.ToInt32(Request.Form["NewsID"]) > -1)
            {
                DataSet ds = new DataSet();
                DataSet ds2 = new DataSet();

                m.FillDS("SELECT * FROM News WHERE ID=" + Convert.ToInt32(Request.Form["NewsID"]), ds);

                m.FillDS("SELECT * FROM Users WHERE UName='" + m.SQLString(Request.Cookies["user"]) + "'", ds2); 

                if((Int32)ds2.Tables[0].Rows[0].ItemArray[6] < 2 && ds.Tables[0].Rows[0].ItemArray[5].ToString() != Request.Cookies["user"])
                {
                    Response.Redirect("/Admin/Index?NoAdmin=true");
                    return View();
                }

                m.ExecCMD("UPDATE News SET NName='" + m.SQLString(Request.Form["NewsName"]) + "', NText = '" + m.SQLString(Request.Form["rte1"]) + "', NCat = '" + m.SQLString(Request.Form["NewsCat"]) + "', NDate = '" + DateTime.Now.ToString("yyyy-MM-dd") + "' WHERE ID='" + m.SQLString(Request.Form["NewsID"]) + "'");
            }
            else
            {
                m.ExecCMD("INSERT INTO News (NName, NText, NDate, NCat, Author) VALUES ('" + m.SQLString(Request.Form["NewsName"]) + "', '" + m.SQLString(Request.Form["rte1"]) + "', '" + DateTime.Now.ToString("yyyy-MM-dd") + "', '" + m.SQLString(Request.Form["NewsCat"]) + "', '" + m.SQLString(Request.Cookies["user"]) + "')");
            }

            m.Refresh();

            return View();
        }

        /// <summary>
        /// Deletes the posted article only if the user has news permission 2 or authored it.
        /// Otherwise it redirects with NoAdmin and deletes nothing.
        /// </summary>
        public IActionResult NewsDel()
        {
            Mod m = new Mod(_logger);

            DataSet ds = new DataSet();
            DataSet ds2 = new DataSet();

            m.FillDS("SELECT * FROM News WHERE ID=" + Convert.ToInt32(Request.Form["NewsID"]), ds);
            m.FillDS("SELECT * FROM Users WHERE UName='" + m.SQLString(Request.Cookies["user"]) + "'", ds2);

            if ((Int32)ds2.Tables[0].Rows[0].ItemArray[6] < 2 && ds.Tables[0].Rows[0].ItemArray[5].ToString() != Request.Cookies["user"])
            {
                Response.Redirect("/Admin/Index?NoAdmin=true");
            } else { 
                m.ExecCMD("DELETE FROM News WHERE ID='" + m.SQLString(Request.Form["NewsID"]) + "'");
                m.Refresh();
            }

            return View();
        }

        /// <summary>
        /// An empty D shows today as a short date string in the current culture. Any other value is
        /// passed to the view as given.
        /// </summary>
        public IActionResult Calendar(string D = "")
        {
            if (D == "")
                ViewData["Date"] = DateTime.Today.ToShortDateString();
            else
                ViewData["Date"] = D;
            ViewData["Logger"] = _logger;
            return View();
        }

        /// <summary>
        /// Saves a recurring event. Both dates are reparsed and normalised to yyyy-MM-dd first, so
        /// an unparsable date throws before the database is touched. EventID -1 inserts with the
        /// cookie user as author. Any other ID is updated only if the user has calendar permission
        /// 2 or authored the event (RecEvent column 9).
        /// </summary>
        public IActionResult CalendarRecConf()
        {
            // This form field name contains a space, so the posting form must use "Event Name"
            // exactly.
            string eventName = Request.Form["Event Name"];
            string endDate = Request.Form["EndDate"];
            string eventTime = Request.Form["EventTime"];
            string eventText = Request.Form["rte1"];
            string eventID = Request.Form["EventID"];

            string startDate = Request.Form["StartDate"];
            string eventDay = Request.Form["Day"];
            string eventFreq = Request.Form["RecurWeek"];
            string eventWeek = Request.Form["Week"];

            endDate = DateTime.Parse(endDate).ToString("yyyy-MM-dd");
            startDate = DateTime.Parse(startDate).ToString("yyyy-MM-dd");

            string cmd;

            Mod m = new Mod(_logger);

            if (Convert.ToInt64(eventID) == -1)
            {
                cmd = "INSERT INTO RecEvent (EDate, ETime, EDesc, EText, SDate, EDay, EFreq, EWeek, Author) VALUES ('" + m.SQLString(endDate) + "','" + m.SQLString(eventTime) + "','" + m.SQLString(eventName) + "','" + m.SQLString(eventText) + "','" + m.SQLString(startDate) + "','" + m.SQLString(eventDay) + "','" + m.SQLString(eventFreq) + "','" + m.SQLString(eventWeek) + "','" + m.SQLString(Request.Cookies["user"]) + "')";
            }
            else
            {
                DataSet ds = new DataSet();
                DataSet ds2 = new DataSet();

                m.FillDS("SELECT * FROM RecEvent WHERE ID=" + eventID, ds);
                m.FillDS("SELECT * FROM Users WHERE UName='" + m.SQLString(Request.Cookies["user"]) + "'", ds2);

                if ((Int32)ds2.Tables[0].Rows[0].ItemArray[5] < 2 && ds.Tables[0].Rows[0].ItemArray[9].ToString() != Request.Cookies["user"])
                {
                    Response.Redirect("/Admin/Index?NoAdmin=true");
                    return View();
                }

                cmd = "UPDATE RecEvent SET EDate='" + m.SQLString(endDate) + "', ETime='" + m.SQLString(eventTime) + "', EDesc='" + m.SQLString(eventName) + "', EText='" + m.SQLString(eventText) + "', SDate='" + m.SQLString(startDate) + "', EDay='" + m.SQLString(eventDay) + "', EFreq='" + m.SQLString(eventFreq) + "', EWeek='" + m.SQLString(eventWeek) + "' WHERE ID='" + m.SQLString(eventID) + "'"; 
            }

            m.ExecCMD(cmd);
            m.Refresh();

            return View();
        }

        /// <summary>
        /// Uses the same flow as CalendarRecConf for one-off events, with a single date and the
        /// author in Event column 5.
        /// </summary>
        public IActionResult CalendarConf()
        {
            string eventName = Request.Form["Event Name"];
            string eventDate = Request.Form["EventDate"];
            string eventTime = Request.Form["EventTime"];
            string eventText = Request.Form["rte1"];
            string eventID = Request.Form["EventID"];

            eventDate = DateTime.Parse(eventDate).ToString("yyyy-MM-dd");

            string cmd;
            Mod m = new Mod(_logger);

            if (Convert.ToInt64(eventID) == -1)
            {
                cmd = "INSERT INTO Event (EDate, ETime, EDesc, EText, Author) VALUES ('" + m.SQLString(eventDate) + "','" + m.SQLString(eventTime) + "','" + m.SQLString(eventName) + "','" + m.SQLString(eventText) + "','" + m.SQLString(Request.Cookies["user"]) + "')";
            }
            else
            {
                DataSet ds = new DataSet();
                DataSet ds2 = new DataSet();

                m.FillDS("SELECT * FROM Event WHERE ID=" + eventID, ds);
                m.FillDS("SELECT * FROM Users WHERE UName='" + m.SQLString(Request.Cookies["user"]) + "'", ds2);

                if ((Int32)ds2.Tables[0].Rows[0].ItemArray[5] < 2 && ds.Tables[0].Rows[0].ItemArray[5].ToString() != Request.Cookies["user"])
                {
                    Response.Redirect("/Admin/Index?NoAdmin=true");
                    return View();
                }

                cmd = "UPDATE Event SET EDate='" + m.SQLString(eventDate) + "', ETime='" + m.SQLString(eventTime) + "', EDesc='" + m.SQLString(eventName) + "', EText='" + m.SQLString(eventText) + "' WHERE ID='" + m.SQLString(eventID) + "'";
            }
            m.ExecCMD(cmd);
            m.Refresh();

            return View();
        }

        /// <summary>
        /// Loads a recurring event for editing, under the same author-or-level-2 rule. The row is
        /// read by position: 1 start date, 2 end date, 3 name, 4 text, 5 day, 6 frequency, 7 week,
        /// 8 time, 9 author.
        /// </summary>
        public IActionResult CalendarRecEvent(int ID = -1)
        {
            DateTime d;
            DateTime d2;
            DateTime d3;
            DataSet ds = new DataSet();
            if (ID > -1)
            {
                Mod m = new Mod(_logger);
                m.FillDS("SELECT * FROM RecEvent WHERE ID=" + ID, ds);

                DataSet ds2 = new DataSet();
                m.FillDS("SELECT * FROM Users WHERE UName='" + m.SQLString(Request.Cookies["user"]) + "'", ds2);

                if ((Int32)ds2.Tables[0].Rows[0].ItemArray[5] < 2 && ds.Tables[0].Rows[0].ItemArray[9].ToString() != Request.Cookies["user"])
                {
                    Response.Redirect("/Admin/Index?NoAdmin=true");
                    return Redirect("/Admin/Index?NoAdmin=true");
                }

                d = DateTime.Parse(ds.Tables[0].Rows[0].ItemArray[1].ToString());
                d2 = DateTime.Parse(ds.Tables[0].Rows[0].ItemArray[2].ToString());

                // The time column is parsed as a full DateTime, and only its hour and minute are
                // kept, in 24-hour HH:mm form.
                d3 = DateTime.Parse(ds.Tables[0].Rows[0].ItemArray[8].ToString());

                ViewData["Event Name"] = ds.Tables[0].Rows[0].ItemArray[3];
                ViewData["Start Date"] = d.ToString("yyyy-MM-dd");
                ViewData["End Date"] = d2.ToString("yyyy-MM-dd");
                ViewData["Event Time"] = d3.ToString("HH:mm");
                ViewData["Event Text"] = ds.Tables[0].Rows[0].ItemArray[4];
                ViewData["Event Day"] = ds.Tables[0].Rows[0].ItemArray[5];
                ViewData["Event Freq"] = ds.Tables[0].Rows[0].ItemArray[6];
                ViewData["Event Week"] = ds.Tables[0].Rows[0].ItemArray[7];
            }
            ViewData["EventID"] = ID;
            ViewData["FilePath"] = _env.WebRootPath + "/content/";
            return View();
        }

        /// <summary>
        /// One-off counterpart of CalendarRecEvent, reading column 1 as the date, 2 as the time, 3
        /// as the name, 4 as the text and 5 as the author.
        /// </summary>
        public IActionResult CalendarEvent(int ID = -1)
        {
            DateTime d;
            DateTime d2;

            DataSet ds = new DataSet();
            if (ID > -1)
            {
                Mod m = new Mod(_logger);
                m.FillDS("SELECT * FROM Event WHERE ID=" + ID, ds);

                DataSet ds2 = new DataSet();
                m.FillDS("SELECT * FROM Users WHERE UName='" + m.SQLString(Request.Cookies["user"]) + "'", ds2);

                if ((Int32)ds2.Tables[0].Rows[0].ItemArray[5] < 2 && ds.Tables[0].Rows[0].ItemArray[5].ToString() != Request.Cookies["user"])
                {
                    Response.Redirect("/Admin/Index?NoAdmin=true");
                    return Redirect("/Admin/Index?NoAdmin=true");
                }


                d = DateTime.Parse(ds.Tables[0].Rows[0].ItemArray[1].ToString());
                d2 = DateTime.Parse(ds.Tables[0].Rows[0].ItemArray[2].ToString());

                ViewData["Event Name"] = ds.Tables[0].Rows[0].ItemArray[3];
                ViewData["Event Date"] = d.ToString("yyyy-MM-dd");
                ViewData["Event Time"] = d2.ToString("HH:mm");
                ViewData["Event Text"] = ds.Tables[0].Rows[0].ItemArray[4];
            }
            ViewData["EventID"] = ID;
            ViewData["FilePath"] = _env.WebRootPath + "/content/";
            return View();
        }

        /// <summary>
        /// Deletes the recurring event with the posted EventID only if the user has calendar
        /// permission 2 or is its author, then refreshes.
        /// </summary>
        public IActionResult CalendarRecDel()
        {
            Mod m = new Mod(_logger);
            DataSet ds = new DataSet();
            DataSet ds2 = new DataSet();

            m.FillDS("SELECT * FROM RecEvent WHERE ID='" + m.SQLString(Request.Form["EventID"].ToString()) + "'", ds);
            m.FillDS("SELECT * FROM Users WHERE UName='" + m.SQLString(Request.Cookies["user"]) + "'", ds2);

            if ((Int32)ds2.Tables[0].Rows[0].ItemArray[5] < 2 && ds.Tables[0].Rows[0].ItemArray[9].ToString() != Request.Cookies["user"])
            {
                Response.Redirect("/Admin/Index?NoAdmin=true");
            } else { 
                m.ExecCMD("DELETE FROM RecEvent WHERE ID='" + m.SQLString(Request.Form["EventID"].ToString()) + "'");
                m.Refresh();
            }

            return View();
        }

        /// <summary>
        /// Deletes the one-off event with the posted EventID under the same rule, using Event
        /// column 5 as the author.
        /// </summary>
        public IActionResult CalendarDel()
        {
            Mod m = new Mod(_logger);
            DataSet ds = new DataSet();
            DataSet ds2 = new DataSet();

            m.FillDS("SELECT * FROM Event WHERE ID='" + m.SQLString(Request.Form["EventID"].ToString()) + "'", ds);
            m.FillDS("SELECT * FROM Users WHERE UName='" + m.SQLString(Request.Cookies["user"]) + "'", ds2);

            if ((Int32)ds2.Tables[0].Rows[0].ItemArray[5] < 2 && ds.Tables[0].Rows[0].ItemArray[5].ToString() != Request.Cookies["user"])
            {
                Response.Redirect("/Admin/Index?NoAdmin=true");
            } else { 
                m.ExecCMD("DELETE FROM Event WHERE ID='" + m.SQLString(Request.Form["EventID"].ToString()) + "'");
                m.Refresh();
            }

            return View();
        }

        /// <summary>
        /// Pages are keyed by PageName. Authorship is Pages column 3, checked against the page
        /// permission in Users column 4.
        /// </summary>
        public IActionResult CustomDel()
        {
            Mod m = new Mod(_logger);
            DataSet ds = new DataSet();
            DataSet ds2 = new DataSet();

            m.FillDS("SELECT * FROM Pages WHERE PageName='" + m.SQLString(Request.Form["Page"].ToString()) + "'", ds);
            m.FillDS("SELECT * FROM Users WHERE UName='" + m.SQLString(Request.Cookies["user"]) + "'", ds2);

            if ((Int32)ds2.Tables[0].Rows[0].ItemArray[4] < 2 && ds.Tables[0].Rows[0].ItemArray[3].ToString() != Request.Cookies["user"])
            {
                Response.Redirect("/Admin/Index?NoAdmin=true");
            } else { 
                m.ExecCMD("DELETE FROM Pages WHERE PageName='" + m.SQLString(Request.Form["Page"].ToString()) + "'");
                m.Refresh();
            }

            return View();
        }

        /// <summary>
        /// All four form fields must be posted, because each is trimmed and a missing field
        /// converts to null. A non-empty Old Page Name means an edit: the page is looked up by that
        /// name, the author-or-level-2 rule applies, and the UPDATE can rename it. Otherwise a page
        /// is inserted by position as name, category, text and author.
        /// </summary>
        public IActionResult CustomConf()
        {
            string pageName = Request.Form["Page Name"];
            string pageCat = Request.Form["Page Category"];
            string pageText = Request.Form["rte1"];
            string oldPageName = Request.Form["Old Page Name"];

            pageName = pageName.Trim();
            pageCat = pageCat.Trim();
            pageText = pageText.Trim();
            oldPageName = oldPageName.Trim();

            string cmd;

            Mod m = new Mod(_logger);
            // Converted once here, before the emptiness test, and then used as is in both the
            // SELECT and the UPDATE below.
            oldPageName = m.SQLString(oldPageName);
            if (oldPageName != "")
            {
                DataSet ds = new DataSet();
                DataSet ds2 = new DataSet();

                m.FillDS("SELECT * FROM Pages WHERE PageName='" + oldPageName + "'", ds);
                m.FillDS("SELECT * FROM Users WHERE UName='" + m.SQLString(Request.Cookies["user"]) + "'", ds2);

                if ((Int32)ds2.Tables[0].Rows[0].ItemArray[4] < 2 && ds.Tables[0].Rows[0].ItemArray[3].ToString() != Request.Cookies["user"])
                {
                    Response.Redirect("/Admin/Index?NoAdmin=true");
                    return View();
                }

                cmd = "UPDATE Pages SET PageName='" + m.SQLString(pageName) + "', Category='" + m.SQLString(pageCat) + "', PT='" + m.SQLString(pageText) + "' WHERE PageName='" + oldPageName + "'";
            }
            else
                cmd = "INSERT INTO Pages VALUES ('" + m.SQLString(pageName) + "', '" + m.SQLString(pageCat) + "', '" + m.SQLString(pageText) + "', '" + m.SQLString(Request.Cookies["user"]) + "')";

            m.ExecCMD(cmd);
            m.Refresh();

            return View();
        }

        /// <summary>
        /// Page names come from the shared DataBase.dsPages rather than a fresh query, copied into
        /// a fixed 100-slot array. A form post loads the chosen page for editing, under the
        /// author-or-level-2 rule, and labels the button Save Changes. A plain request labels it
        /// Create New Page.
        /// </summary>
        public IActionResult Custom()
        {
            string[] pages = new string[100];
            int i;

            DataSet ds;
            for (i = 0; i <= DataBase.dsPages.Tables[0].Rows.Count - 1; i++)
            {
                pages[i] = DataBase.dsPages.Tables[0].Rows[i].ItemArray[0].ToString().Trim();
            }

            ViewData["Pages"] = pages;


            if (Request.HasFormContentType)
            {
                ds = new DataSet();
                Mod m = new Mod(_logger);

                m.FillDS("SELECT * FROM Pages WHERE PageName='" + m.SQLString(Request.Form["Page"].ToString()) + "'", ds);

                DataSet ds2 = new DataSet();
                m.FillDS("SELECT * FROM Users WHERE UName='" + m.SQLString(Request.Cookies["user"]) + "'", ds2);

                if ((Int32)ds2.Tables[0].Rows[0].ItemArray[4] < 2 && ds.Tables[0].Rows[0].ItemArray[3].ToString() != Request.Cookies["user"])
                    Response.Redirect("/Admin/Index?NoAdmin=true");
                else
                {
                    ViewData["Page Name"] = ds.Tables[0].Rows[0].ItemArray[0];
                    ViewData["Page Category"] = ds.Tables[0].Rows[0].ItemArray[1].ToString().Trim();
                    ViewData["Page Text"] = ds.Tables[0].Rows[0].ItemArray[2];
                    ViewData["Add"] = "Save Changes";
                }
            }
            else
                ViewData["Add"] = "Create New Page";

            ViewData["Logger"] = _logger;

            ViewData["FilePath"] = _env.WebRootPath + "/content/";

           
            return View();
        }

        /// <summary>
        /// Stores only the first posted file, under WebRootPath/content. The attribute below allows
        /// request bodies up to 500 MB. Only the file-name part of the posted name is kept, and an
        /// existing file is never overwritten. A request with no files throws at files[0]. After
        /// the copy the reply is always state 0 with an empty message.
        /// </summary>
        [HttpPost]
        [RequestSizeLimit(500 * 1024 * 1024)]
        public JsonResult UploadFile(IList<IFormFile> files)
        {
            string folder = _env.WebRootPath;

            folder = Path.Combine(folder, "content");

            string fileName = Path.GetFileName(files[0].FileName);

            // Loops until the name is free. photo.jpg becomes photo2.jpg, then photo3.jpg.
            // photo9.jpg becomes photo10.jpg, and a further collision bumps the final 0 to give
            // photo11.jpg. A name whose only dot is its first character, such as .env, counts as
            // having no extension and becomes .env2.
            while(System.IO.File.Exists(Path.Combine(folder, fileName)))
            {
                // The number goes before the extension, or at the end of a name without one.
                int dot = fileName.LastIndexOf(".") > 0 ? fileName.LastIndexOf(".") : fileName.Length;
                // Only this one character is examined. photo12.jpg becomes photo13.jpg, while
                // photo19.jpg becomes photo110.jpg because the single 9 is replaced by 10.
                char num = fileName[dot - 1];
                if (Char.IsDigit(num))
                {
                    int num2 = Convert.ToInt16(num.ToString());
                    num2++;
                    fileName = fileName.Remove(dot - 1, 1).Insert(dot - 1, num2.ToString());
                } else
                {
                    fileName = fileName.Insert(dot, "2");
                }
            }

            using Stream stream = System.IO.File.Create(Path.Combine(folder, fileName));
            files[0].CopyTo(stream);
            stream.Close();

            return Json(new { state = 0, message = string.Empty });
        }

        public IActionResult Upload()
        {
            return View();
        }

        /// <summary>
        /// Passes the page number (default 1) and the logger to the view. Traffic is in no
        /// permission group, so any signed-in user reaches it.
        /// </summary>
        public IActionResult Traffic(int Page = 1)
        {
            ViewData["Logger"] = _logger;
            ViewData["Page"] = Page;
            return View();
        }

        /// <summary>
        /// Shows the first API row. The MailChimp key (column 0) and mail password (column 4) are
        /// decrypted with ks3/iv3. The server, from, to and board addresses (columns 1, 2, 3 and 5)
        /// are shown as stored.
        /// </summary>
        public IActionResult API()
        {
            Mod m = new Mod(_logger);
            DataSet ds = new DataSet();
            m.FillDS("SELECT * FROM API", ds);

            ViewData["MC"] = Encrypt.DecryptString(ds.Tables[0].Rows[0].ItemArray[0].ToString(), ks3, iv3);
            ViewData["EServer"] = ds.Tables[0].Rows[0].ItemArray[1].ToString();
            ViewData["EFrom"] = ds.Tables[0].Rows[0].ItemArray[2].ToString();
            ViewData["ETo"] = ds.Tables[0].Rows[0].ItemArray[3].ToString();
            ViewData["EPass"] = Encrypt.DecryptString(ds.Tables[0].Rows[0].ItemArray[4].ToString(), ks3, iv3);
            ViewData["BM"] = ds.Tables[0].Rows[0].ItemArray[5].ToString();

            return View();
        }

        /// <summary>
        /// Saves every mail setting in one statement with no WHERE clause, so all API rows receive
        /// the values. The two secrets are encrypted with ks3/iv3, which API, SurveyStart and
        /// SurveyRemind decrypt with. Those readers use only the first row.
        /// </summary>
        public IActionResult APIConf()
        {
            Mod m = new Mod(_logger);

            m.ExecCMD("UPDATE API SET MailChimp='" + Encrypt.EncryptString(Request.Form["MailChimp"], ks3, iv3) + "' , Server='" + m.SQLString(Request.Form["MailServer"]) + "' , FromEmail='" + m.SQLString(Request.Form["MailFrom"]) + "' , ToEmail='" + m.SQLString(Request.Form["MailTo"]) + "' , EmailPW='" + Encrypt.EncryptString(Request.Form["MailPassword"], ks3, iv3) + "' , BoardEmails='" + m.SQLString(Request.Form["Board"]) + "'");

            return View();
        }

        // Placeholder values: supply the deployment's own keys and IVs.
        byte[] iv = new byte[16];
        /// <summary>
        /// Each IV pairs with the key of the same number, one pair per kind of stored secret: iv/ks
        /// for user passwords, iv2/ks2 for session tokens, iv3/ks3 for the mail and MailChimp
        /// settings, iv4/ks4 for survey response tokens, and iv5/ks5 for the survey results and
        /// audit views.
        /// </summary>
        byte[] iv2 = new byte[16];
        byte[] iv3 = new byte[16];
        byte[] iv4 = new byte[16];
        byte[] iv5 = new byte[16];

        /// <summary>
        /// Keys are 32 bytes and IVs 16. Values already stored under a pair no longer decrypt to
        /// the same text after that pair changes, so existing passwords, tokens or mail settings
        /// would stop matching.
        /// </summary>
        byte[] ks = new byte[32];
        byte[] ks2 = new byte[32];

        byte[] ks3 = new byte[32];
        byte[] ks4 = new byte[32];
        byte[] ks5 = new byte[32];
    }
}
