/*
 * Process-wide static state shared by the app: the connection string, datasets and event grids
 * that Mod.Refresh fills, the RSS strings that Mod.GenerateFeeds stores, and the time of the last
 * refresh.
 */
using System;

public class DataBase
{
public static string strCon;
public static System.Data.DataSet dsPages = new System.Data.DataSet();
public static System.Data.DataSet dsHome = new System.Data.DataSet();
public static System.Data.DataSet dsNewsCat = new System.Data.DataSet();
public static System.Data.DataSet dsNews = new System.Data.DataSet();
public static System.Data.DataSet dsPageCat = new System.Data.DataSet();
/// <summary>
/// Each grid is indexed [day of month 1..31, month slot 0..15]. Each cell holds a "|"-terminated
/// list, and the same position in E, ET, EventID and ED belongs to the same event.
/// </summary>
public static string[,] E = new string[32, 16];
public static string[,] ET = new string[32, 16];
public static string[,] EventID = new string[32, 16];
public static string[,] ED = new string[32, 16];
public static DateTime LastRefresh;
public static string rssNews;
public static string rssNewsSpanish;
public static string rssNewsVietnamese;
public static string rssCalendar;
public static string rssCalendarSpanish;
public static string rssCalendarVietnamese;
public static string host;
}
