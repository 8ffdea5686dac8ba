/*
 * Serves electricity-monitor readings from a SQLite database as ASMX web methods that return
 * chart-ready result objects. Each query method turns its date arguments and ChartInfo array into
 * SQL text against monitordata_minute or monitordata_hourly. It escapes channel names, device
 * addresses and interval text with the three Quote helpers and runs the query through the
 * per-instance Helpers object. It then converts the date column to DateTime and wraps the DataSet
 * in WattResults, KWHResults or ConsumptionResult. The hourly, daily, weekly, monthly and yearly
 * kWh methods all funnel into getKWHResults, which picks range, grouping and label format from a
 * DateType, while chart images reach a chart.ashx handler through session state.
 */
using MonitorDataService = Website.MonitorDataService.Classes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using System.Web.SessionState;
using System.Web.Services;
using System.Globalization;
using System.Web.UI.DataVisualization.Charting;
using System.Data.SQLite;

[System.Web.Services.WebService(Namespace = "http://tempuri.org/")]
[System.Web.Services.WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
public class MonitorDataRetriever : System.Web.Services.WebService
{
 
    /// <summary>
    /// One Helpers per service instance; every query in this class goes through it, and the
    /// Disposed handler closes its connection.
    /// </summary>
    MonitorDataService.Helpers helpers = new MonitorDataService.Helpers();

    public MonitorDataRetriever()
    {
        // Ties the connection's lifetime to the service instance: when the instance is disposed,
        // the handler below closes the Helpers connection.
        this.Disposed += new EventHandler(MonitorDataRetriever_Disposed);

    }

    void MonitorDataRetriever_Disposed(object sender, EventArgs e)
    {
        helpers.CloseConnection();
    }

    /// <summary>
    /// Builds a SQLite double-quoted identifier by doubling each embedded double quote and wrapping
    /// the whole in double quotes, so a name containing a quote cannot end the identifier early;
    /// null is treated as an empty name.
    /// </summary>
    internal static string QuoteIdentifier(string name)
    {
        return "\"" + (name ?? string.Empty).Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Builds a single-quoted SQL string literal by doubling embedded single quotes, so it's
    /// becomes 'it''s'; null is treated as an empty value.
    /// </summary>
    internal static string QuoteLiteral(string value)
    {
        return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
    }

    /// <summary>
    /// A value that parses as a long in the current culture is re-printed with the invariant
    /// culture as a bare integer, so "12" becomes 12; anything else, such as "12a", falls back to
    /// QuoteLiteral and is compared as a string literal.
    /// </summary>
    internal static string QuoteNumber(string value)
    {
        long number;
        return long.TryParse(value, out number) ? number.ToString(CultureInfo.InvariantCulture) : QuoteLiteral(value);
    }

    [WebMethod(EnableSession = true)]
    public MonitorDataService.WattResults GetWattHour(string date, string time, int chartWidth, int chartHeight, MonitorDataService.ChartInfo[] chartInfos)
    {
       
        // DateTime.Parse uses the server's current culture and throws FormatException when date
        // and time don't combine into a valid value.
        DateTime userDateTime = DateTime.Parse(date + " " + time);

        // Re-formats to the yyyy-MM-dd HH:mm:ss text that SQLite's datetime() reads, whatever
        // format the caller sent.
        string dateTime = string.Format("{0:yyyy-MM-dd HH:mm:ss}", userDateTime);

        DataSet finalResult = new DataSet("FinalResults");

        // One query and one DataTable per ChartInfo, added to the DataSet in the same order as
        // chartInfos.
        foreach (MonitorDataService.ChartInfo chartInfo in chartInfos)
        {
            string sql = "SELECT ";

            foreach (string channel in chartInfo.Channels)
            {
                // Every channel is followed by a comma, so the list always ends with the date
                // column added next; with no channels the query selects date alone.
                sql += QuoteIdentifier(channel) + " as " + QuoteIdentifier(channel) + " , ";
            }

            sql += "  date FROM monitordata_minute WHERE" ;
            // Both bounds are exclusive: for a start of 14:00 the rows kept are those after
            // 14:00:00 and before 15:00:00, so a reading stamped exactly 14:00:00 is left out.
            sql += " deviceaddress = " + QuoteNumber(chartInfo.DeviceAddress) + " AND date > datetime('" + dateTime + "') ";
            sql += " AND date < datetime('" + dateTime + "','+1 hour')";

            DataTable result = helpers.GetDataTable(sql, chartInfo.DeviceAddress);
          
            // The returned table, with DateTime values in the date column, replaces the original
            // before it is added to the DataSet.
            result = helpers.ConvertColumnToDateTime(result,"date");

          finalResult.Tables.Add(result);
        }

       // userDateTime is passed as the chart's reference time; these hour charts are always drawn
       // as FastLine.
       return new MonitorDataService.WattResults(finalResult, chartInfos, chartWidth, chartHeight, userDateTime, SeriesChartType.FastLine);
        
    }

    [WebMethod(EnableSession = true)]
    public MonitorDataService.WattResults GetLastWattHour(string date, string time, int chartWidth,  int chartHeight, MonitorDataService.ChartInfo[] chartInfos)
    {
    
        DateTime userDateTime = DateTime.Parse(date + " " + time);

        DataSet finalResult = new DataSet("FinalResults");

        foreach (MonitorDataService.ChartInfo chartInfo in chartInfos)
        {
            var dateTime = string.Format("{0:yyyy-MM-dd HH:mm:ss}", userDateTime);
            string sql = "SELECT ";
                        
            foreach (string channel in chartInfo.Channels)
            {
                sql += QuoteIdentifier(channel) + " as " + QuoteIdentifier(channel) + " , ";
            }
            
            // Only a lower bound: rows from one hour before the given time onward, including any
            // later than it, so a 14:00 request returns everything after 13:00:00.
            sql += " date FROM monitordata_minute WHERE deviceaddress = " + QuoteNumber(chartInfo.DeviceAddress)  + " AND datetime(date) > datetime('" + dateTime + "','-1 hour')";

            DataTable result = helpers.GetDataTable(sql, chartInfo.DeviceAddress);
          
            result = helpers.ConvertColumnToDateTime(result, "date");

            finalResult.Tables.Add(result);

        }

       

        return new MonitorDataService.WattResults(finalResult, chartInfos, chartWidth, chartHeight, userDateTime, SeriesChartType.FastLine);

    }

    [WebMethod(EnableSession = true)]
    public MonitorDataService.WattResults GetLastWatt(string pgSQLInterval, int chartWidth, int chartHeight, MonitorDataService.ChartInfo[] chartInfos, string chartType)
    {
        // ToUpper makes the match case-insensitive, so "column" selects Column, and any
        // unrecognised text falls back to FastLine; a null chartType throws here.
        chartType = chartType.ToUpper();
        SeriesChartType type;
        switch (chartType)
        {
            case "LINE":
                type = SeriesChartType.FastLine;
                break;
            case "COLUMN":
                type = SeriesChartType.Column;
                break;
            case "AREA":
                type = SeriesChartType.Area;
                break;
            default:
                type = SeriesChartType.FastLine;
                break;
        }
        // The window ends at the server's current local time, and the same instant is passed to
        // WattResults as the reference time.
        DateTime current = DateTime.Now;
        DataSet finalResult = new DataSet("Results");
        foreach (MonitorDataService.ChartInfo chartInfo in chartInfos)
        {
            var dateTime = string.Format("{0:yyyy-MM-dd HH:mm:ss}", current);
            string sql = "SELECT ";

            foreach (string channel in chartInfo.Channels)
            {
                sql += QuoteIdentifier(channel) + " as " + QuoteIdentifier(channel) + " , ";
            }

            // pgSQLInterval gets a minus sign prefixed and is quoted as a SQLite datetime
            // modifier, so "2 hours" yields datetime(now,'-2 hours') and keeps the last two hours;
            // text SQLite doesn't accept as a modifier makes datetime() return NULL, so no row
            // matches.
            sql += " date FROM monitordata_minute WHERE deviceaddress = " + QuoteNumber(chartInfo.DeviceAddress) + " AND datetime(date) > datetime( '" + dateTime + "'," + QuoteLiteral("-" + pgSQLInterval) + ");";

            DataTable result = helpers.GetDataTable(sql, chartInfo.DeviceAddress);
            result = helpers.ConvertColumnToDateTime(result, "date");
            finalResult.Tables.Add(result);

        }

        return new MonitorDataService.WattResults(finalResult, chartInfos, chartWidth, chartHeight, current, type);

    }
  

    /// <summary>
    /// Builds one grouped kWh query per ChartInfo over a period chosen by dateType and returns the
    /// tables with the period bounds and label format. Each row's date and both bounds go through
    /// strftime with a pattern of the grouping's granularity, so from is inclusive and to exclusive
    /// at that granularity.
    /// </summary>
    private MonitorDataService.KWHResults getKWHResults(DateTime datetime , MonitorDataService.DateType dateType, MonitorDataService.ChartInfo[] chartInfos, int chartWidth, int chartHeight, bool isStacked)
    {
        DataSet dataSet = new DataSet("FinalResults");

        // Each iteration sets the same values, since they depend only on dateType and datetime;
        // with no ChartInfo, or a DateType not in the switch, they are never set and
        // DateTime.Parse below throws FormatException.
        string from = string.Empty,
               to  = string.Empty,
               dateGrouping = string.Empty,
               sqlDateTimeFormat =string.Empty,
               finalResultFormat = string.Empty;

        foreach (MonitorDataService.ChartInfo chartInfo in chartInfos)
        {

            switch (dateType)
            {
                // Hourly: one row per minute across the hour starting at datetime, e.g. 14:00 up
                // to but not including 15:00.
                case MonitorDataService.DateType.Hourly:
                    finalResultFormat = "T";
                    sqlDateTimeFormat = "%Y-%m-%d %H:%M";
                    dateGrouping = "%Y-%m-%d %H:%M";
                    from = string.Format("{0:yyyy-MM-dd HH:mm:ss}", datetime);
                    to = string.Format("{0:yyyy-MM-dd HH:mm:ss}", datetime.AddHours(1));
                    break;

                case MonitorDataService.DateType.Daily:
                    finalResultFormat = "T";
                    sqlDateTimeFormat = "%Y-%m-%d %H:00";
                    dateGrouping = "%Y-%m-%d %H:00";
                    // Daily truncates the start to the hour and runs 24 hours, grouped into hourly
                    // rows: 08:30 gives 08:00:00 to 08:00:00 the next day.
                    from = string.Format("{0:yyyy-MM-dd HH}", datetime) + ":00:00";
                    to = string.Format("{0:yyyy-MM-dd HH}", datetime.AddDays(1)) + ":00:00"; //sqlite driver assumes 00:00:00 when it has a date
                    break;

                case MonitorDataService.DateType.Weekly:
                    // Weekly: seven whole days from datetime, one row per day, labelled by month
                    // and day.
                    finalResultFormat = "MMM dd";
                    sqlDateTimeFormat = "%Y-%m-%d";
                    dateGrouping = "%Y-%m-%d";
                    from = string.Format("{0:yyyy-MM-dd}", datetime);
                    to = string.Format("{0:yyyy-MM-dd}", datetime.AddDays(7)); //sqlite driver assumes 00:00:00 when it has a date
                    break;
                        
                case MonitorDataService.DateType.Monthly:
                    finalResultFormat = "MMMM"; //January
                    // Monthly groups by year and month over twelve months; since the bounds are
                    // also cut to %Y-%m, the starting month counts in full even when datetime
                    // falls mid-month.
                    sqlDateTimeFormat = "%Y-%m";
                    dateGrouping = "%Y-%m";
                    from = string.Format("{0:yyyy-MM-dd}", datetime);
                    to = string.Format("{0:yyyy-MM-dd}", datetime.AddMonths(12)); //sqlite driver assumes 00:00:00 when it has a date
                    break;

                case MonitorDataService.DateType.Yearly:
                    finalResultFormat = "yyyy";
                    // Yearly maps every row of a year onto its first instant and spans six years
                    // from datetime's year.
                    sqlDateTimeFormat = "%Y-01-01 00:00:00";
                    dateGrouping = "%Y-01-01 00:00:00";
                    from = string.Format("{0:yyyy-MM-dd}", datetime);
                    to = string.Format("{0:yyyy-MM-dd}", datetime.AddYears(6)); //sqlite driver assumes 00:00:00 when it has a date
                    break;
            }

            string sql = string.Empty;
            sql += "SELECT ";

           
            foreach (string channel in chartInfo.Channels)
            {
               
                // Hourly reads minute data, where the channel value is treated as a running total,
                // so a minute's use is its max minus the previous minute's max (its own min for the
                // first); the other periods add up the hourly rows.
                if (dateType == MonitorDataService.DateType.Hourly)
                {
                    // For minute maxima 100, 103 and 107 with a first-minute minimum of 99 this
                    // yields 1, 3 and 4; the window is ordered by the same minute text that the
                    // GROUP BY uses.
                    sql += "max(" + QuoteIdentifier(channel) + ") - lag(max(" + QuoteIdentifier(channel) + "), 1, min(" + QuoteIdentifier(channel) + ")) over (order by strftime('" + sqlDateTimeFormat + "', date)) as " + QuoteIdentifier(channel) + ", ";
                }
                else
                {
                    // Hourly-table rows are summed within each group, e.g. 24 hourly rows into one
                    // day.
                    sql += "sum(" + QuoteIdentifier(channel) + ") as " + QuoteIdentifier(channel) + ", ";
                }
            }

            // The grouped date comes back as text named date, which ConvertColumnToDateTime later
            // turns into DateTime.
            sql += "  strftime('" + dateGrouping + "', date) as date ";

            if (dateType == MonitorDataService.DateType.Hourly)
            {
                sql += " FROM monitordata_minute WHERE ";
            }
            else
            {
                sql += " FROM monitordata_hourly WHERE ";
            }

            sql += "strftime('" + dateGrouping + "', date) >= strftime('" + sqlDateTimeFormat + "',  '" + from + "') AND ";
            sql += "strftime('" + dateGrouping + "', date) < strftime('" + sqlDateTimeFormat + "',  '" + to + "') ";
            sql += "AND deviceaddress=" + QuoteNumber(chartInfo.DeviceAddress) + " ";
            sql += "GROUP BY strftime('" + sqlDateTimeFormat + "', date) ";
            sql += "ORDER BY strftime('" + dateGrouping + "', date);";

            // With no channels the query is not run and no table is added, so the DataSet can hold
            // fewer tables than chartInfos has entries.
            if (chartInfo.Channels.Length > 0)//no need to draw charts for no channels
            {
                DataTable result = helpers.ConvertColumnToDateTime(helpers.GetDataTable(sql, chartInfo.DeviceAddress), "date");

                dataSet.Tables.Add(result);
            }

        }

        // These become the chart's range ends regardless of which rows came back.
        DateTime fromDate = DateTime.Parse(from);
        DateTime toDate = DateTime.Parse(to);

        return new MonitorDataService.KWHResults(dataSet, chartInfos, chartWidth, chartHeight, finalResultFormat, fromDate, toDate, dateType, isStacked);

    }

    /// <summary>
    /// Returns kWh for one ChartInfo over the subtractDays days ending today from hourly rows: one
    /// row per day, or one per hour when subtractDays is 1, which also switches to Daily labels.
    /// </summary>
    [WebMethod(EnableSession = true)]
    public MonitorDataService.KWHResults GetDaysKWH(MonitorDataService.ChartInfo chartInfo,  int chartWidth, int chartHeight, int subtractDays)
    {
   
        DateTime userDateTime = DateTime.Now;

        DateTime subtractedDate = DateTime.Now.Subtract(new TimeSpan(subtractDays, 0, 0, 0));


        // from holds today's date and to the date subtractDays back, both without a time.
        string from = string.Format("{0:yyyy-MM-dd}", userDateTime),
               to = string.Format("{0:yyyy-MM-dd}", subtractedDate),
               sqlDateTimeFormat = "%Y-%m-%d 00:00:00",
               dateFormat = "MMM dd";
             
        MonitorDataService.DateType dateType = MonitorDataService.DateType.Weekly;

        if (subtractDays == 1)
        {
            sqlDateTimeFormat = "%Y-%m-%d %H:00:00";
            dateFormat = "T";
            dateType = MonitorDataService.DateType.Daily;
        }

        string sql = string.Empty;
        sql += "SELECT ";
        foreach (string channel in chartInfo.Channels)
        {
            
            if (sqlDateTimeFormat == "minute")
            {
                sql += "max(" + QuoteIdentifier(channel) + ") - min(" + QuoteIdentifier(channel) + ") as " + QuoteIdentifier(channel) + ", ";
            }
            else
            {
                // Each channel is summed over the hourly rows of its group.
                sql += "sum(" + QuoteIdentifier(channel) + ") as " + QuoteIdentifier(channel) + ", ";
            }
        }

        sql += "  strftime('" + sqlDateTimeFormat + "', date) as date ";
        sql += " FROM monitordata_hourly WHERE ";
       
        // date(date) yields yyyy-MM-dd, which as text sorts before the formatted bound's
        // yyyy-MM-dd 00:00:00, so the range runs from the day after to through today: on day 10
        // with subtractDays 7 it keeps days 4 to 10.
        sql += "date(date) > strftime('" + sqlDateTimeFormat + "',  '" + to + "') AND ";
        sql += "date(date) <= strftime('" + sqlDateTimeFormat + "',  '" + from + "') ";
        sql += "AND deviceaddress=" + QuoteNumber(chartInfo.DeviceAddress) + " ";
        sql += "GROUP BY strftime('" + sqlDateTimeFormat + "', date) ";
        sql += "ORDER BY strftime('" + sqlDateTimeFormat + "', date);";

        DataSet finalResult = new DataSet("FinalResults");

        DataTable result = helpers.ConvertColumnToDateTime(helpers.GetDataTable(sql, chartInfo.DeviceAddress), "date");

        finalResult.Tables.Add(result);
        
        MonitorDataService.ChartInfo[] chartInfos = new MonitorDataService.ChartInfo[1]{chartInfo};

        // subtractedDate and now, times included, are passed as the chart range, and isStacked is
        // always false here.
        return new MonitorDataService.KWHResults(finalResult, chartInfos, chartWidth, chartHeight, dateFormat, subtractedDate, userDateTime, dateType, false);

    }

    [WebMethod(EnableSession = true)]
    public MonitorDataService.KWHResults GetHourlyKWH(string date, string hour, int chartWidth, int chartHeight, MonitorDataService.ChartInfo[] chartInfos, bool isStacked)
    {

        DateTime userDateTime = DateTime.Parse(date);

        // hour is added as whole hours to whatever time date carries, so "5" on a bare date gives
        // 05:00; Convert.ToInt32 throws on non-numeric text.
        userDateTime = userDateTime.AddHours(Convert.ToInt32(hour));
       
        return getKWHResults(userDateTime, MonitorDataService.DateType.Hourly, chartInfos, chartWidth, chartHeight, isStacked);

    }

    [WebMethod(EnableSession = true)]
    public MonitorDataService.KWHResults GetDailyKWH(string date, int chartWidth, int chartHeight, MonitorDataService.ChartInfo[] chartInfos, bool isStacked)
    {

        DateTime userDateTime = DateTime.Parse(date);

        return getKWHResults(userDateTime, MonitorDataService.DateType.Daily, chartInfos, chartWidth, chartHeight, isStacked);

    }

    [WebMethod(EnableSession = true)]
    public MonitorDataService.KWHResults GetWeeklyKWH(string date, int chartWidth, int chartHeight, MonitorDataService.ChartInfo[] chartInfos, bool isStacked)
    {

        DateTime userDateTime = DateTime.Parse(date);

        // Starts five days before date; with the seven-day Weekly span, date falls on the sixth
        // day and the period ends with the day after it.
        return getKWHResults(userDateTime.Subtract(new TimeSpan(5, 0, 0, 0)), MonitorDataService.DateType.Weekly, chartInfos, chartWidth, chartHeight, isStacked);

    }

    [WebMethod(EnableSession = true)]
    public MonitorDataService.KWHResults GetMonthlyKWH(string date, int chartWidth, int chartHeight, MonitorDataService.ChartInfo[] chartInfos, bool isStacked)
    {

        DateTime userDateTime = DateTime.Parse(date);

        return getKWHResults(userDateTime, MonitorDataService.DateType.Monthly, chartInfos, chartWidth, chartHeight, isStacked);
    }

    [WebMethod(EnableSession = true)]
    public MonitorDataService.KWHResults GetYearlyKWH(int chartWidth, int chartHeight, MonitorDataService.ChartInfo[] chartInfos, bool isStacked)
    {

        // Yearly charts always start at this fixed date, parsed in the current culture, and span
        // six years from it.
        DateTime userDateTime = DateTime.Parse("01/01/2009");

        return getKWHResults(userDateTime, MonitorDataService.DateType.Yearly, chartInfos, chartWidth, chartHeight, isStacked);

    }

    [WebMethod(EnableSession = true)]
    public MonitorDataService.ApplicationInfo GetApplicationInfo(string applicationID)
    {
        // The boolean passed to ApplicationInfo is the only difference from GetApplicationInfoAll;
        // that method and GetApplicationInfoDataTable have no WebMethod attribute, so code can
        // call them but they are not service operations.
        return new MonitorDataService.ApplicationInfo(GetApplicationInfoDataTable(applicationID), false);
    }

    public MonitorDataService.ApplicationInfo GetApplicationInfoAll(string applicationID)
    {
        return new MonitorDataService.ApplicationInfo(GetApplicationInfoDataTable(applicationID), true);
    }

    public DataTable GetApplicationInfoDataTable(string applicationID)
    {
        return helpers.GetApplicationInfos(applicationID);
    }

    [WebMethod(EnableSession = true)]
    public MonitorDataService.ConsumptionResult GetConsumtion(string applicationID, double target, int month, int year, int chartWidth, int chartHeight)
    {

        // The application ID is escaped with QuoteLiteral; each returned row supplies one device
        // address for the loop below.
        string appInfoSql = "SELECT * FROM applicationinfo WHERE applicationid =" + QuoteLiteral(applicationID) + ";";

        DataTable appInfoTable = helpers.GetDataTable(appInfoSql);

        // Last day of the month for the BETWEEN bound, e.g. 29 for month 2 of a leap year; a month
        // outside 1 to 12 throws ArgumentOutOfRangeException.
        int days = DateTime.DaysInMonth(year, month);

        string sql = string.Empty;

        MonitorDataService.TotalPanelType totalType = helpers.GetTotalPanelType(applicationID);

        // Picks the kWh column, or sum of columns, that stands for the whole-house total; a
        // TotalPanelType not listed keeps ch1kwh.
        string totalPanel = "sum(ch1kwh)";

        switch (totalType)
        {
            case MonitorDataService.TotalPanelType.CH1:
                totalPanel = "sum(ch1kwh)";
                break;
            case MonitorDataService.TotalPanelType.CH2:
                totalPanel = "sum(ch2kwh)";
                break;
            case MonitorDataService.TotalPanelType.CH1CH2:
                totalPanel = "sum(ch1kwh+ch2kwh)";
                break;
        }

        string monthNumStr = helpers.NumberToString(month);

        // Appends one complete SELECT statement per device to a single batch, each giving daily
        // kWh totals for the month with both end days included; the batch runs once through
        // GetDataSet.
        foreach (DataRow row in appInfoTable.Rows)
        {

            int deviceaddress = Convert.ToInt32(row["deviceaddress"]);
                   
            sql += " SELECT  " + totalPanel + " as kwh,  strftime('%Y-%m-%d',date) as days ";
            sql += " FROM monitordata_hourly  WHERE date(date) BETWEEN  ";
            sql = sql + " date('" + year + "-" + monthNumStr + "-01') AND  date('" + year + "-" + monthNumStr + "-" + days + "')";
            sql = sql + " AND deviceaddress = " + deviceaddress;
            sql += " GROUP BY days ORDER BY days ASC;";

        }
       
        DataSet results = helpers.GetDataSet(sql);

        //Set index to Date for easy retrieval
        foreach (DataTable table in results.Tables)
        {
            table.PrimaryKey = new DataColumn[1] { table.Columns["date"] };
        }

        return new MonitorDataService.ConsumptionResult(applicationID, results,  target, chartWidth, chartHeight, month, year);

    }

    [WebMethod(EnableSession = true)]
    public MonitorDataService.ConsumptionResult GetConsumtionDate(string applicationID, double target, string selecteddate, int chartWidth, int chartHeight)
    {

        string totalPanel = "";

        // Returns the primary device row and, through the out parameter, the column expression
        // summed as the total.
        DataRow row = helpers.GetPrimaryDeviceInfo(applicationID, out totalPanel);

        string sql = string.Empty;

        DateTime dt = DateTime.Parse(selecteddate);

        string selecteddateStr = string.Format("{0:yyyy-MM-dd HH:mm:ss}", dt);

        int deviceaddress = Convert.ToInt32(row["deviceaddress"]);

        sql += " SELECT  sum(" + totalPanel + ") as kwh,  strftime('%Y-%m-%d',date) as days ";
        sql += " FROM monitordata_hourly  WHERE date(date) BETWEEN  ";
        // BETWEEN includes both ends and date() drops the time, so a selection on day 15 covers
        // day 15 through day 15 of the next month.
        sql = sql + " date('" + selecteddateStr + "') AND  date('" + selecteddateStr + "','+1 month')";
        sql = sql + " AND deviceaddress = " + deviceaddress;
        sql += " GROUP BY days ORDER BY days ASC;";

        DataSet results = helpers.GetDataSet(sql);

        //Set index to Date for easy retrieval
        foreach (DataTable table in results.Tables)
        {
            table.PrimaryKey = new DataColumn[1] { table.Columns["date"] };
        }

        return new MonitorDataService.ConsumptionResult(applicationID, results, target, chartWidth, chartHeight, selecteddate);

    }

    [WebMethod(EnableSession = true)]
    public double GetCurrentWatt(string applicationID)
    {
        

        DataTable info = GetApplicationInfoDataTable(applicationID);
        // The first application-info row supplies the device; an application with no rows throws
        // IndexOutOfRangeException here.
        DataRow row = info.Rows[0];
        int deviceaddress = Convert.ToInt32(row["deviceaddress"]);
        // The newest reading is taken as the one with the highest id, not the latest date.
        string sql = "SELECT ch1watt FROM monitordata_minute Where deviceaddress = " + deviceaddress + " ORDER BY id DESC LIMIT 1";
        DataTable watt = helpers.GetDataTable(sql);
        return Convert.ToDouble(watt.Rows[0]["ch1watt"]);

    }

    [WebMethod(EnableSession = true)]
    public MonitorDataService.ChannelSummary GetSummary(string applicationID, MonitorDataService.Channel channel)
    {
        // Every figure is computed inside the ChannelSummary constructor.
        return new MonitorDataService.ChannelSummary(applicationID, channel);
    }

    /// <summary>
    /// Stores image bytes in session under a new GUID and returns an absolute URL for chart.ashx
    /// carrying that GUID, built by cutting the current request's file name off its URL, so
    /// .../page.asmx becomes .../chart.ashx?ID= followed by the GUID. It relies on the request's
    /// session, which the EnableSession web methods provide.
    /// </summary>
    public string GetImageURL(byte[] imageBytes)
    {

        string id = System.Guid.NewGuid().ToString();

        Uri objUri = Context.Request.Url;
        string curPageName = System.IO.Path.GetFileName(objUri.LocalPath);
        int index = objUri.AbsoluteUri.LastIndexOf(curPageName);
        string newPath = objUri.AbsoluteUri.Remove(index);
        newPath += "chart.ashx?ID=" + id;

        Session[id] = imageBytes;

        return newPath;
    }
}
