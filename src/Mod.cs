/*
 * Loads site content from MySQL into the static DataBase fields and builds RSS feeds from it.
 * Refresh clears every dataset and event grid, refills the page, category, home and news tables,
 * then for 16 months in a row folds one-off and recurring events into DataBase cells keyed by day
 * and month slot. It then starts GenerateFeeds on a background task, which reads those grids and
 * dsNews and stores six serialized feeds back into DataBase. FillDS and ExecCMD each open a fresh
 * connection from DataBase.strCon, which must be set before any call. The string helpers strip or
 * escape text.
 */
using System;
using Microsoft.Extensions.Logging;
using MySql.Data.MySqlClient;
using WebApplication1;
// Add RSS reference
using WilderMinds.RssSyndication;

public class Mod
    {
      /// <summary>
      /// Receives every timestamped progress and error line.
      /// </summary>
      private ILogger _logger;

      public Mod(ILogger logger) {
        _logger = logger;
      }

      /// <summary>
      /// Calendar slot r covers the calendar month r months from this one, from its first to its
      /// last day, both days included.
      /// </summary>
      public void Refresh(){
        _logger.LogInformation("[" + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + "] Refreshing Data...");
      	// dt1 is the first of the current month, reached by stepping back day-1 days: 17 March
      	// gives 1 March. dt2 is one month later minus a day, so 31 March.
      	DateTime dt1 = DateTime.Today.AddDays(1 - DateTime.Today.Day);
      	DateTime dt2 = dt1.AddMonths(1).AddDays(-1);

      	// The bounds are kept as yyyy-MM-dd text because they are spliced into the SQL
      	// convert(...,date) comparisons below.
      	string td1 = dt1.ToString("yyyy-MM-dd"); 
      	string td2 = dt2.ToString("yyyy-MM-dd");
      	
      	
	// FillDS adds a new table rather than replacing one, so without Reset each Tables[0] read
	// below would still see the previous refresh's rows.
	DataBase.dsPageCat.Reset();
	DataBase.dsPages.Reset(); 
	DataBase.dsHome.Reset();
	DataBase.dsNewsCat.Reset(); 
  DataBase.dsNews.Reset();
		
	// Cells are built by appending, so leftover text would repeat events. Clearing sets every cell
	// back to null, which GenerateFeeds reads as a day with no events.
	Array.Clear(DataBase.E, 0, DataBase.E.Length);
	Array.Clear(DataBase.EventID, 0, DataBase.EventID.Length);
	Array.Clear(DataBase.ET, 0, DataBase.ET.Length);
	Array.Clear(DataBase.ED, 0, DataBase.ED.Length);
	  
	FillDS("SELECT * FROM PCat", DataBase.dsPageCat);
	FillDS("SELECT * FROM NCat", DataBase.dsNewsCat);
	FillDS("SELECT * FROM Pages", DataBase.dsPages);
	FillDS("SELECT * FROM Home", DataBase.dsHome);
	// Only the five newest rows are kept, and they become the items of each news feed.
	FillDS("SELECT * FROM News ORDER BY NDate DESC LIMIT 5", DataBase.dsNews);
	  
	// ds holds one-off events and ds2 holds recurring ones. Both are refilled and reset on every
	// month pass.
	System.Data.DataSet ds = new System.Data.DataSet();
	System.Data.DataSet ds2 = new System.Data.DataSet();
	
	// dt moves month by month alongside dt1, but only its year and month are read, in the
	// recurring-event scan.
	DateTime dt = DateTime.Today;
	
	// r is the month slot, 0 for this month up to 15, and is the second index of every grid.
	int r = 0;
	while (r <= 15)
	{
		FillDS("SELECT * FROM Event WHERE convert(Edate, date)  >=convert('" + td1 + "',date) AND convert(Edate, date) <=convert('" + td2 + "',date)", ds);
		// A recurring row is taken when its span overlaps the month: its end date (Edate) is on or
		// after the first day, and its start date (Sdate) is on or before the last.
		FillDS("SELECT * FROM RecEvent WHERE convert(Edate, date)  >=convert('" + td1 + "',date) AND convert(Sdate, date) <=convert('" + td2 + "',date)", ds2);
		
		int i = 0;
		
		        // One-off rows are read by position: 0 id, 1 date, 2 time, 3 title, 4 description.
		        // Each value is appended with a trailing "|" to cell [day, r]. For example, two
		        // events on the 5th leave E[5, r] as "A|B|".
		        for(i=0; i <= ds.Tables[0].Rows.Count - 1; i++)
                        {
                          DateTime d = DateTime.Parse(ds.Tables[0].Rows[i].ItemArray[1].ToString());
                          DataBase.ET[d.Day, r] = DataBase.ET[d.Day, r] + DateTime.Parse(ds.Tables[0].Rows[i].ItemArray[2].ToString()).ToShortTimeString() + "|";
    		              string d1 = ds.Tables[0].Rows[i].ItemArray[3].ToString();
                          // A title longer than 21 characters is cut to 21 and followed by "...",
                          // so a 30-character title becomes 24 characters.
                          if (d1.Length > 21)
                          {
                            d1 = d1.Remove(21) + "...";
                          }
                          DataBase.E[d.Day, r] = DataBase.E[d.Day, r] + d1 + "|";
                          DataBase.ED[d.Day, r] = DataBase.ED[d.Day, r] + ds.Tables[0].Rows[i].ItemArray[4].ToString() + "|";
                          DataBase.EventID[d.Day, r] = DataBase.EventID[d.Day, r] + ds.Tables[0].Rows[i].ItemArray[0].ToString() + "|";
                        }
                        
                        // For each recurring row, every day of the month is walked. w counts how
                        // often the row's weekday (column 5) has occurred so far, so on a matching
                        // day it is that day's occurrence number in the month. Columns 5 to 7 are
                        // unboxed with (int), so they must hold Int32 values or an
                        // InvalidCastException is thrown.
                        for (i = 0; i <= ds2.Tables[0].Rows.Count - 1; i++)
                        {
                          int w = 0;
                          for (int g = 1; g <= DateTime.DaysInMonth(dt.Year, dt.Month); g++)
                          {
                            // The date is built as month/day/year text, so DateTime.Parse must
                            // read the current culture's format in that order.
                            DateTime d = DateTime.Parse(dt.Month + "/" + g + "/" + dt.Year);
                            if ((int)d.DayOfWeek == (int)ds2.Tables[0].Rows[i].ItemArray[5])
                            {
                              // w is raised before the match test below, so the first matching
                              // weekday of the month counts as occurrence 1.
                              w = w + 1;
                            }
                          // Matches occurrence w = column 7 + column 6 * n for n = 0..6. With
                          // column 7 = 1 and column 6 = 2, the 1st, 3rd and 5th occurrences match.
                          // With column 6 = 0, only occurrence column 7 matches. Only days from
                          // the start date (column 1) to the end date (column 2) match.
                          if ((int)d.DayOfWeek == (int)ds2.Tables[0].Rows[i].ItemArray[5] && d >= DateTime.Parse(ds2.Tables[0].Rows[i].ItemArray[1].ToString()) && d <= DateTime.Parse(ds2.Tables[0].Rows[i].ItemArray[2].ToString()) && (w == (int)ds2.Tables[0].Rows[i].ItemArray[7] | w == (int)ds2.Tables[0].Rows[i].ItemArray[7] + (int)ds2.Tables[0].Rows[i].ItemArray[6] | w == (int)ds2.Tables[0].Rows[i].ItemArray[7] + (int)ds2.Tables[0].Rows[i].ItemArray[6] * 2 | w == (int)ds2.Tables[0].Rows[i].ItemArray[7] + (int)ds2.Tables[0].Rows[i].ItemArray[6] * 3 | w == (int)ds2.Tables[0].Rows[i].ItemArray[7] + (int)ds2.Tables[0].Rows[i].ItemArray[6] * 4 | w == (int)ds2.Tables[0].Rows[i].ItemArray[7] + (int)ds2.Tables[0].Rows[i].ItemArray[6] * 5 | w == (int)ds2.Tables[0].Rows[i].ItemArray[7] + (int)ds2.Tables[0].Rows[i].ItemArray[6] * 6))
							{
							// Recurring rows use column 8 for the time, and columns 3 and 4 for
							// title and description. The title is cut at 21 characters the same
							// way as for one-off events.
							DataBase.ET[d.Day, r] = DataBase.ET[d.Day, r] + DateTime.Parse(ds2.Tables[0].Rows[i].ItemArray[8].ToString()).ToShortTimeString() + "|";
		                    string d1 = ds2.Tables[0].Rows[i].ItemArray[3].ToString();
                          if (d1.Length > 21)
                          {
                            d1 = d1.Remove(21) + "...";
                          }
                          DataBase.E[d.Day, r] = DataBase.E[d.Day, r] + d1 + "|";
                          DataBase.ED[d.Day, r] = DataBase.ED[d.Day, r] + ds2.Tables[0].Rows[i].ItemArray[4].ToString() + "|";
                          // The "[REC]" prefix lets GenerateFeeds link this entry to the
                          // recurring-event page instead of the one-off page.
                          DataBase.EventID[d.Day, r] = DataBase.EventID[d.Day, r] + "[REC]" + ds2.Tables[0].Rows[i].ItemArray[0].ToString() + "|";
							}
                          }                          
                        }  	
		// dt2 is recomputed from the new dt1, so month lengths come out right: 1 January becomes 1
		// February, and dt2 = 1 March minus a day = 28 or 29 February.
		dt1 = dt1.AddMonths(1);
		dt2 = dt1.AddMonths(1).AddDays(-1);
		// AddMonths clamps the day (31 January becomes 28 February), which is harmless because
		// only the month and year of dt are read.
		dt = dt.AddMonths(1);
		td1 = dt1.ToString("yyyy-MM-dd");
		td2 = dt2.ToString("yyyy-MM-dd");
		// Both sets are reset so that next pass's Tables[0] is the new month's result.
		ds.Reset();
		ds2.Reset();
		r++;
	}  
	_logger.LogInformation("[" + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + "] Generating Feeds");
	//Start Generate RSS Here
    System.Threading.Tasks.Task.Run(GenerateFeeds);
    DataBase.LastRefresh = DateTime.Now;
    _logger.LogInformation("[" + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + "] Data Refresh Completed");
}

    /// <summary>
    /// Runs one non-query statement on its own connection, which is always closed in finally. The
    /// text runs exactly as given. Only IOException is logged here; any other exception reaches the
    /// caller. Values given in parameters are bound to the command's @names.
    /// </summary>
    public void ExecCMD(string dbCommand, params MySqlParameter[] parameters)
    {
      _logger.LogInformation("[" + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + "] Executing Command... - ");
      // A fresh connection is made on every call. An empty parameters array adds nothing, so plain
      // statements work too.
      MySqlConnection dbc = new MySqlConnection();
      MySqlCommand dbcmd = new MySqlCommand();

      try
      {
        dbc.ConnectionString = DataBase.strCon;
        dbcmd.Connection = dbc;
        dbc.Open();
        dbcmd.CommandText = dbCommand;
        dbcmd.Parameters.AddRange(parameters);
        dbcmd.ExecuteNonQuery();
        _logger.LogInformation("[" + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + "] Execute Command Completed Successfully - ");
      }
      catch (System.IO.IOException ex)
      {
        _logger.LogError("[" + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + "] Execute Command Failed - " + ex.Message + " - " + dbCommand);
      }
      finally
      {
        dbc.Close();
      }
    }

    /// <summary>
    /// Adds the query's result as a new table in ds. The caller must Reset ds first if it should
    /// hold only this result. Values given in parameters are bound to the command's @names.
    /// </summary>
    public void FillDS(string dbCommand, System.Data.DataSet ds, params MySqlParameter[] parameters)
    {
      _logger.LogInformation("[" + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + "] Filling DataSet... - ");
      MySqlConnection dbc = new MySqlConnection();
      MySqlCommand dbcmd = new MySqlCommand();
      // The adapter runs dbcmd as its select command. Fill adds the result as a new table to ds.
      MySqlDataAdapter da = new MySqlDataAdapter();

      try
      {
        dbc.ConnectionString = DataBase.strCon;
        dbcmd.Connection = dbc;
        da.SelectCommand = dbcmd;
        dbc.Open();
        dbcmd.CommandText = dbCommand;
        dbcmd.Parameters.AddRange(parameters);
        // If an IOException is caught here, ds gets no table, so a caller that then reads
        // Tables[0] throws.
        da.Fill(ds);
        _logger.LogInformation("[" + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + "] Fill DataSet Completed Successfully - ");
      }
      catch (System.IO.IOException ex)
      {
        _logger.LogError("[" + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + "] Fill DataSet Failed - " + ex.Message + " - " + dbCommand);
      }
      finally
      {
        dbc.Close();
      }
    }

    /// <summary>
    /// Escapes the string with MySqlHelper.EscapeString so it can be spliced into SQL text.
    /// </summary>
    public string SQLString(string s)
    {
      return MySqlHelper.EscapeString(s);
    }

    /// <summary>
    /// Every "|" and "~" is removed before escaping, so the result contains neither character.
    /// </summary>
    public string SurveyString(string s)
    {
      s = s.Replace("|", "");
      s = s.Replace("~", "");
      s = MySqlHelper.EscapeString(s);
      return s;
    }

        /// <summary>
        /// Same removal as SurveyString, without SQL escaping.
        /// </summary>
        public string SurveyStringNoSQL(string s)
    {
      s = s.Replace("|", "");
      s = s.Replace("~", "");
      return s;
    }
    /// <summary>
    /// The array is read by position: 0 to 2 are the English, Spanish and Vietnamese calendar
    /// feeds, and 3 to 5 are the news feeds. This must match the order returned at the end of
    /// GenerateFeedsAsync.
    /// </summary>
    public async System.Threading.Tasks.Task GenerateFeeds()
    {
      string[] s = await GenerateFeedsAsync();
      DataBase.rssCalendar = s[0];
      DataBase.rssCalendarSpanish = s[1];
      DataBase.rssCalendarVietnamese = s[2];
      DataBase.rssNews = s[3];
      DataBase.rssNewsSpanish = s[4];
      DataBase.rssNewsVietnamese = s[5];
    }


    /// <summary>
    /// The method contains no await, so it runs to completion on the calling thread, which is the
    /// Task.Run worker. It reads dsNews and the four grids that Refresh has just filled.
    /// </summary>
    public async System.Threading.Tasks.Task<string[]> GenerateFeedsAsync()
    {
        // either "> <" or "</p> <p>"
        string regArticle = @"(>|$)(\W|\n|\r)+<";
        // With Multiline, $ also matches before each newline. So "</p>\n\n<p>" becomes "</p> <p>",
        // and once tags are stripped, adjacent paragraphs are kept apart by one space.
        System.Text.RegularExpressions.Regex regexArticle = new System.Text.RegularExpressions.Regex(regArticle, (System.Text.RegularExpressions.RegexOptions.Multiline));
        
        Feed feedNews = new Feed();
        // DataBase.host must form a valid URI, or the Uri constructor throws and no feed is built.
        feedNews.Link = new Uri("https://" + DataBase.host +"/News.rss");
        feedNews.Title = DataBase.host + " News";
        feedNews.Copyright = DateTime.Now.Year + " - " + DataBase.host;

        Feed feedNewsSpanish = new Feed();
        feedNewsSpanish.Link = new Uri("https://" + DataBase.host +"/NewsSpanish.rss");
        feedNewsSpanish.Title = DataBase.host + " News";
        feedNewsSpanish.Copyright = DateTime.Now.Year + " - " + DataBase.host;


        Feed feedNewsVietnamese = new Feed();
        feedNewsVietnamese.Link = new Uri("https://" + DataBase.host +"/NewsVietnamese.rss");
        feedNewsVietnamese.Title = DataBase.host + " News";
        feedNewsVietnamese.Copyright = DateTime.Now.Year + " - " + DataBase.host;

        // dsNews has at most five rows. The columns are 0 id, 1 title, 2 HTML body and 3 date.
        for(int i = 0; i < DataBase.dsNews.Tables[0].Rows.Count; i ++)
        {
            Item itemNews = new Item();
            Item itemNewsSpanish = new Item();
            Item itemNewsVietnamese = new Item();

            itemNews.Link = new Uri("https://" + DataBase.host +"/Home/NewsArticle?ID=" + DataBase.dsNews.Tables[0].Rows[i].ItemArray[0].ToString());
            // Body steps in order: close gaps between tags, strip tags, decode entities, turn
            // newlines into spaces, then halve double spaces once, so four spaces become two.
            // Entities are decoded after stripping, so an encoded "&lt;" comes out as a literal
            // "<".
            itemNews.Body = System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(regexArticle.Replace(DataBase.dsNews.Tables[0].Rows[i].ItemArray[2].ToString(), "> <"), "<(.|\\n)*?>", string.Empty)).Replace("\n", " ").Replace("  ", " ");
            itemNews.Title = DataBase.dsNews.Tables[0].Rows[i].ItemArray[1].ToString();
            // The date column is turned into text and parsed again with the current culture.
            itemNews.PublishDate = Convert.ToDateTime(DataBase.dsNews.Tables[0].Rows[i].ItemArray[3].ToString());


            feedNews.Items.Add(itemNews);

            // The English item is already added. Any exception here is swallowed, so if the
            // Spanish item is added and the Vietnamese step then fails, only the Vietnamese item
            // for this article is dropped.
            try
            {
                itemNewsSpanish.Link = new Uri("https://" + DataBase.host +"/Home/NewsArticle?ID=" + DataBase.dsNews.Tables[0].Rows[i].ItemArray[0].ToString());
                itemNewsSpanish.Body = Yandex.Translate(System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(regexArticle.Replace(DataBase.dsNews.Tables[0].Rows[i].ItemArray[2].ToString(), "> <"), "<(.|\\n)*?>", string.Empty)).Replace("\n", " ").Replace("  ", " "), "en-es");
                itemNewsSpanish.Title = Yandex.Translate(DataBase.dsNews.Tables[0].Rows[i].ItemArray[1].ToString(), "en-es");
                itemNewsSpanish.PublishDate = Convert.ToDateTime(DataBase.dsNews.Tables[0].Rows[i].ItemArray[3].ToString());
                feedNewsSpanish.Items.Add(itemNewsSpanish);

                itemNewsVietnamese.Link = new Uri("https://" + DataBase.host +"/Home/NewsArticle?ID=" + DataBase.dsNews.Tables[0].Rows[i].ItemArray[0].ToString());
                itemNewsVietnamese.Body = Yandex.Translate(System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(regexArticle.Replace(DataBase.dsNews.Tables[0].Rows[i].ItemArray[2].ToString(), "> <"), "<(.|\\n)*?>", string.Empty)).Replace("\n", " ").Replace("  ", " "), "en-vi");
                itemNewsVietnamese.Title = Yandex.Translate(DataBase.dsNews.Tables[0].Rows[i].ItemArray[1].ToString(), "en-vi");
                itemNewsVietnamese.PublishDate = Convert.ToDateTime(DataBase.dsNews.Tables[0].Rows[i].ItemArray[3].ToString());
                feedNewsVietnamese.Items.Add(itemNewsVietnamese);  
            }
            catch{}
            
        }

        Feed feed = new Feed();
        feed.Link = new Uri("https://" + DataBase.host +"/Calendar.rss");
        feed.Title = DataBase.host + " Calendar";
        feed.Copyright = DateTime.Now.Year + " - " + DataBase.host;

        Feed feedSpanish = new Feed();
        feedSpanish.Link = new Uri("https://" + DataBase.host +"/CalendarSpanish.rss");
        feedSpanish.Title = DataBase.host + " Calendar";
        feedSpanish.Copyright = DateTime.Now.Year + " - " + DataBase.host;

        Feed feedVietnamese = new Feed();
        feedVietnamese.Link = new Uri("https://" + DataBase.host +"/CalendarVietnamese.rss");
        feedVietnamese.Title = DataBase.host + " Calendar";
        feedVietnamese.Copyright = DateTime.Now.Year + " - " + DataBase.host;

        // Days start at 1 because Refresh indexes cells by day of month, so column 0 is never
        // filled.
        for (int i = 1; i < 32; i++)
        {
          for (int j = 0; j < 16; j++)
          {
            // E, ED, ET and EventID are appended together in Refresh, so when E is not null the
            // other three cells are not null either and split into lists of the same length.
            if (DataBase.E[i, j] != null)
            {
              // Splitting "A|B|" gives "A", "B" and a trailing "". The empty-string test below
              // skips that last part.
              string[] events = DataBase.E[i, j].Split("|");
              string[] eventDescs = DataBase.ED[i, j].Split("|");
              string[] eventTimes = DataBase.ET[i, j].Split("|");
              string[] eventIDs = DataBase.EventID[i, j].Split("|");
              for (int k = 0; k < events.Length; k++)
              {
                if (events[k] != "")
                {
                  // The event date is rebuilt as now plus j months, moved to the first of that
                  // month, plus i-1 days. On 15 January with j = 2 and i = 10, this gives 15
                  // March, then 1 March, then 10 March.
                  DateTime de = System.DateTime.Now;
                  de = de.AddMonths(j);
                  de = DateTime.Parse(de.Month + "/1/" + de.Year);
                  de = de.AddDays(i-1);
                  Item item = new Item();
                  item.Body = System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(regexArticle.Replace(eventDescs[k], "> <"), "<(.|\\n)*?>", string.Empty)).Replace("\n", " ").Replace("  ", " ");
                  item.Title = events[k];
                  // The stored short time string is joined to the short date string and parsed
                  // again, so both sides depend on the current culture.
                  item.PublishDate = DateTime.Parse(de.ToShortDateString() + " " + eventTimes[k]);

                  Item itemSpanish = new Item();
                  Item itemVietnamese = new Item();
                  // As with news, a translated item is added only if its translation was done
                  // (its date, set last, is there).
                  try
                  {
                  itemSpanish.Body = Yandex.Translate(System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(regexArticle.Replace(eventDescs[k], "> <"), "<(.|\\n)*?>", string.Empty)).Replace("\n", " ").Replace("  ", " "), "en-es");
                  itemSpanish.Title = Yandex.Translate(events[k], "en-es");
                  itemSpanish.PublishDate = DateTime.Parse(de.ToShortDateString() + " " + eventTimes[k]);
                  
                  itemVietnamese.Body = Yandex.Translate(System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(regexArticle.Replace(eventDescs[k], "> <"), "<(.|\\n)*?>", string.Empty)).Replace("\n", " ").Replace("  ", " "), "en-vi");
                  itemVietnamese.Title = Yandex.Translate(events[k], "en-vi");
                  itemVietnamese.PublishDate = DateTime.Parse(de.ToShortDateString() + " " + eventTimes[k]);
                  
                  }
                  catch{}
                  

                  // Entries marked "[REC]" link to the recurring-event page, with the prefix
                  // removed from the ID.
                  if (eventIDs[k].StartsWith("[REC]"))
                  {
                    item.Link = new Uri("https://" + DataBase.host +"/Home/CalendarRecEvent?ID=" + eventIDs[k].Replace("[REC]", ""));
                    itemSpanish.Link = new Uri("https://" + DataBase.host +"/Home/CalendarRecEvent?ID=" + eventIDs[k].Replace("[REC]", ""));
                    itemVietnamese.Link = new Uri("https://" + DataBase.host +"/Home/CalendarRecEvent?ID=" + eventIDs[k].Replace("[REC]", ""));
                  }
                  else
                  {
                    item.Link = new Uri("https://" + DataBase.host +"/Home/CalendarEvent?ID=" + eventIDs[k]);
                    itemSpanish.Link = new Uri("https://" + DataBase.host +"/Home/CalendarEvent?ID=" + eventIDs[k]);
                    itemVietnamese.Link = new Uri("https://" + DataBase.host +"/Home/CalendarEvent?ID=" + eventIDs[k]);
                  } 
                  feed.Items.Add(item);
                  // Spanish and Vietnamese are checked separately, so a failed Vietnamese
                  // translation still keeps the Spanish item.
                  if (itemSpanish.PublishDate != DateTime.MinValue)
                    feedSpanish.Items.Add(itemSpanish);
                  if (itemVietnamese.PublishDate != DateTime.MinValue)
                    feedVietnamese.Items.Add(itemVietnamese);
                }
              }
            }
          }
        }

        // Each serialized feed is edited as text. The "GMT" label on pubDate becomes "MST" without
        // shifting the time, a stylesheet instruction pointing to /RSS.XSL is put before "<rss",
        // and the utf-16 declaration is relabeled utf-8.
        string rssCalendar = feed.Serialize().Replace("GMT</pubDate>", "MST</pubDate>").Replace("<rss", "<?xml-stylesheet title=\"XSL_formatting\" type=\"text/xsl\" href=\"/RSS.XSL\"?>\n<rss").Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", "<?xml version =\"1.0\" encoding=\"utf-8\"?>");
        string rssCalendarSpanish = feedSpanish.Serialize().Replace("GMT</pubDate>", "MST</pubDate>").Replace("<rss", "<?xml-stylesheet title=\"XSL_formatting\" type=\"text/xsl\" href=\"/RSS.XSL\"?>\n<rss").Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", "<?xml version =\"1.0\" encoding=\"utf-8\"?>");
        string rssCalendarVietnamese = feedVietnamese.Serialize().Replace("GMT</pubDate>", "MST</pubDate>").Replace("<rss", "<?xml-stylesheet title=\"XSL_formatting\" type=\"text/xsl\" href=\"/RSS.XSL\"?>\n<rss").Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", "<?xml version =\"1.0\" encoding=\"utf-8\"?>");
        string rssNews = feedNews.Serialize().Replace("GMT</pubDate>", "MST</pubDate>").Replace("<rss", "<?xml-stylesheet title=\"XSL_formatting\" type=\"text/xsl\" href=\"/RSS.XSL\"?>\n<rss").Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", "<?xml version =\"1.0\" encoding=\"utf-8\"?>");
        string rssNewsSpanish = feedNewsSpanish.Serialize().Replace("GMT</pubDate>", "MST</pubDate>").Replace("<rss", "<?xml-stylesheet title=\"XSL_formatting\" type=\"text/xsl\" href=\"/RSS.XSL\"?>\n<rss").Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", "<?xml version =\"1.0\" encoding=\"utf-8\"?>");
        string rssNewsVietnamese = feedNewsVietnamese.Serialize().Replace("GMT</pubDate>", "MST</pubDate>").Replace("<rss", "<?xml-stylesheet title=\"XSL_formatting\" type=\"text/xsl\" href=\"/RSS.XSL\"?>\n<rss").Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", "<?xml version =\"1.0\" encoding=\"utf-8\"?>");

        // This order is the one GenerateFeeds relies on when it assigns the DataBase fields.
        return new string[6]{rssCalendar, rssCalendarSpanish, rssCalendarVietnamese, rssNews, rssNewsSpanish, rssNewsVietnamese};
    }

    }
