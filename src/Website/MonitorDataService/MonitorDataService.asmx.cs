/*
 * Serves chart data from a SQLite store of per-minute and per-hour device readings. For each
 * requested ChartInfo a method builds a SQL string with one quoted column per channel plus the
 * date. It runs the query through the shared Helpers instance, turns the "date" column into
 * DateTime and adds the table to a DataSet. A result type (WattResults, KWHResults or
 * ConsumptionResult) then receives that DataSet with the chart size. Watt methods read the minute
 * table over a time window. kWh methods share getKWHResults, which picks table, grouping and
 * window by DateType. GetImageURL keeps chart bytes in session under a new GUID and returns a
 * chart.ashx URL carrying it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.Services;
using System.Data.SQLite;
using System.Data.Common;
using System.IO;
using System.Web.UI.DataVisualization.Charting;
using Website.MonitorDataService.Classes;

namespace Website.MonitorDataService
{
    /// <summary>
    /// Summary description for MonitorDataService
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class MonitorDataRetriever : System.Web.Services.WebService
    {

        /// <summary>
        /// One Helpers per service instance; its connection is closed by the Disposed handler.
        /// </summary>
        private Helpers helpers = new Helpers();

        public MonitorDataRetriever()
        {
            // Hooks cleanup so the Helpers connection closes when ASP.NET disposes the service
            // object.
            this.Disposed += new EventHandler(MonitorDataRetriever_Disposed);
        }

        private void MonitorDataRetriever_Disposed(object sender, EventArgs e)
        {
            helpers.CloseConnection();
        }

        /// <summary>
        /// Wraps a channel name in double quotes and doubles any quote inside it, so SQLite reads
        /// it as one column name. For example, ch1"x becomes "ch1""x". A null name becomes "".
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "\"" + (name ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Passing true to WebMethod enables session state for the call, as for the other service
        /// methods here.
        /// </summary>
        [WebMethod(true)]
        public WattResults GetWattHour(string date, string time, int chartWidth, int chartHeight, ChartInfo[] chartInfos)
        {

            // DateTime.Parse follows the server culture. The value is written back as yyyy-MM-dd
            // HH:mm:ss because SQLite's datetime() compares that text form.
            DateTime dateTime = DateTime.Parse(date + " " + time);
            string rdatetime = string.Format("{0:yyyy-MM-dd HH:mm:ss}", dateTime);
            DataSet resultsData = new DataSet("FinalResults");

            string query;
            DataTable dt;

            foreach (ChartInfo info in chartInfos)
            {
                query = "SELECT ";

                foreach (string channel in info.Channels)
                {
                    string column = QuoteIdentifier(channel);
                    // Every channel column is followed by a comma, so the date column appended
                    // next ends the select list. An empty Channels array selects only date.
                    query = query + column + " as " + column + " , ";
                }

                query = query + "  date FROM monitordata_minute WHERE";
                // Both bounds are strict. For example, a start of 10:00 keeps rows after 10:00:00
                // and before 11:00:00. Convert.ToInt32 makes the address a plain number in the
                // SQL.
                query = query + " deviceaddress = " + Convert.ToInt32(info.DeviceAddress) + " AND date > datetime('" + rdatetime + "') ";
                query = query + " AND date < datetime('" + rdatetime + "','+1 hour')";

                dt = helpers.GetDataTable(query, info.DeviceAddress);
                dt = helpers.ConvertColumnToDateTime(dt, "date");
                // One table per ChartInfo, in the same order as chartInfos, which WattResults
                // receives alongside it.
                resultsData.Tables.Add(dt);
            }

            return new WattResults(resultsData, chartInfos, chartWidth, chartHeight, dateTime, SeriesChartType.FastLine);
        }


        [WebMethod(true)]
        public WattResults GetLastWattHour(string date, string time, int chartWidth, int chartHeight, ChartInfo[] chartInfos)
        {

            DateTime dateTime = DateTime.Parse(date + " " + time);
            DataSet resultsData = new DataSet("FinalResults");

            string rdatetime;
            string query;
            DataTable dt;

            foreach (ChartInfo info in chartInfos)
            {
                rdatetime = string.Format("{0:yyyy-MM-dd HH:mm:ss}", dateTime);
                query = "SELECT ";

                foreach (string channel in info.Channels)
                {
                    string column = QuoteIdentifier(channel);
                    query = query + column + " as " + column + " , ";
                }

                // datetime(date) normalizes the stored text before comparing. Only a lower bound
                // is set, one hour before the given time, so any later rows are returned too.
                query = query + " date FROM monitordata_minute WHERE deviceaddress = " + Convert.ToInt32(info.DeviceAddress) + " AND datetime(date) > datetime('" + rdatetime + "','-1 hour')";

                dt = helpers.GetDataTable(query, info.DeviceAddress);
                dt = helpers.ConvertColumnToDateTime(dt, "date");

                resultsData.Tables.Add(dt);

            }


            return new WattResults(resultsData, chartInfos, chartWidth, chartHeight, dateTime, SeriesChartType.FastLine);
        }

        [WebMethod(true)]
        public WattResults GetLastWatt(string pgSQLInterval, int chartWidth, int chartHeight, ChartInfo[] chartInfos, string chartType)
        {
            // A null chartType throws here. Unknown names fall to FastLine.
            chartType = chartType.ToUpper();
            SeriesChartType type;

            // by default we are using the 'LINE' type
            switch (chartType)
            {
                case "LINE": type = SeriesChartType.FastLine; break;
                case "COLUMN": type = SeriesChartType.Column; break;
                case "AREA": type = SeriesChartType.Area; break;
                default: type = SeriesChartType.FastLine; break;
            }


            // The window is anchored to the server's local clock, not to any client time.
            DateTime currentTime = DateTime.Now;

            DataSet resultsData = new DataSet("Results");

            // The interval becomes a SQLite modifier after a minus sign, e.g. "2 hours" gives
            // datetime(now,'-2 hours'). Doubling single quotes keeps it inside the string literal.
            string interval = (pgSQLInterval ?? string.Empty).Replace("'", "''");

            string rdatetime;
            string query;
            DataTable dt;

            foreach (ChartInfo info in chartInfos)
            {
                rdatetime = string.Format("{0:yyyy-MM-dd HH:mm:ss}", currentTime);
                query = "SELECT ";

                foreach (string channel in info.Channels)
                {
                    string column = QuoteIdentifier(channel);
                    query = query + column + " as " + column + " , ";
                }

                query = query + " date FROM monitordata_minute WHERE deviceaddress = " + Convert.ToInt32(info.DeviceAddress) + " AND datetime(date) > datetime( '" + rdatetime + "','-" + interval + "');";

                dt = helpers.GetDataTable(query, info.DeviceAddress);
                dt = helpers.ConvertColumnToDateTime(dt, "date");
                resultsData.Tables.Add(dt);
            }

            return new WattResults(resultsData, chartInfos, chartWidth, chartHeight, currentTime, type);
        }




        /// <summary>
        /// Builds one aggregated query per ChartInfo, with the window and grouping chosen by
        /// dateType, and hands the tables to KWHResults. The window strings survive the loop and
        /// are parsed as the axis range. With an empty chartInfos they stay empty, and
        /// DateTime.Parse throws.
        /// </summary>
        private KWHResults getKWHResults(DateTime datetime, DateType dateType, ChartInfo[] chartInfos, int chartWidth, int chartHeight, Boolean isStacked)
        {
            DataSet resultsData = new DataSet("FinalResults");

            string betweenFrom = string.Empty;
            string betweenTo = string.Empty;
            string groupBy = string.Empty;
            string dbgrouping = string.Empty;
            string dateFormatString = string.Empty;

            foreach (ChartInfo info in chartInfos)
            {

                // The choice depends only on dateType, so every ChartInfo gets the same window and
                // grouping.
                switch (dateType)
                {
                    case DateType.Hourly:

                        // HOURLY
                        dateFormatString = "T";

                        dbgrouping = "%Y-%m-%d %H:%M";
                        groupBy = "%Y-%m-%d %H:%M";

                        // Hourly uses a one-hour window grouped per minute, e.g. a 14:00 start
                        // spans 14:00:00 to 15:00:00.
                        betweenFrom = string.Format("{0:yyyy-MM-dd HH:mm:ss}", datetime);
                        betweenTo = string.Format("{0:yyyy-MM-dd HH:mm:ss}", datetime.AddHours(1));

                        break;
                    case DateType.Daily:
                        //DAILY
                        dateFormatString = "T";

                        dbgrouping = "%Y-%m-%d %H:00";
                        groupBy = "%Y-%m-%d %H:00";

                        //format date for use
                        betweenFrom = string.Format("{0:yyyy-MM-dd HH}", datetime) + ":00:00";
                        betweenTo = string.Format("{0:yyyy-MM-dd HH}", datetime.AddDays(1)) + ":00:00";

                        break;

                    case DateType.Weekly:

                        //WEEKLY
                        dateFormatString = "MMM dd";

                        dbgrouping = "%Y-%m-%d";
                        groupBy = "%Y-%m-%d";

                        // Weekly spans seven days grouped per day.
                        betweenFrom = string.Format("{0:yyyy-MM-dd}", datetime);
                        betweenTo = string.Format("{0:yyyy-MM-dd}", datetime.AddDays(7));


                        break;

                    case DateType.Monthly:

                        //MONTHLY
                        dateFormatString = "MMMM";

                        dbgrouping = "%Y-%m";
                        groupBy = "%Y-%m";

                        betweenFrom = string.Format("{0:yyyy-MM-dd}", datetime);
                        // Monthly spans twelve months from the start, grouped per month.
                        betweenTo = string.Format("{0:yyyy-MM-dd}", datetime.AddMonths(12));

                        break;
                    case DateType.Yearly:

                        //YEARLY
                        dateFormatString = "yyyy";
                        // Yearly collapses every date to January 1 of its year, giving one group
                        // per year across a six-year window.
                        dbgrouping = "%Y-01-01 00:00:00";
                        groupBy = "%Y-01-01 00:00:00";

                        betweenFrom = string.Format("{0:yyyy-MM-dd}", datetime);
                        betweenTo = string.Format("{0:yyyy-MM-dd}", datetime.AddYears(6));

                        break;
                    default:
                        break;
                }

                string query = string.Empty;


                //Append header

                query += "SELECT ";
                foreach (string channel in info.Channels)
                {
                    string column = QuoteIdentifier(channel);
                    // PER MINUTE 
                    if (dateType == DateType.Hourly)
                    {
                        // Minute values are taken to be running meter totals, so a group's max
                        // minus the previous group's max (its own min for the first) gives the
                        // energy used in that group. The other periods sum the hourly table.
                        query += "max(" + column + ") - lag(max(" + column + "), 1, min(" + column + ")) over (order by strftime('" + groupBy + "', date)) as " + column + ", ";
                    }
                    else
                    {
                        query += "sum(" + column + ") as " + column + ", ";

                    }
                }

                query += "  strftime('" + dbgrouping + "', date) as date ";


                if (dateType == DateType.Hourly)
                {
                    query += " FROM monitordata_minute WHERE ";
                }
                else
                {
                    query += " FROM monitordata_hourly WHERE ";
                }


                // Both sides go through the same strftime pattern, so bounds act at group
                // granularity. For example, a Monthly start in mid-month still takes that whole
                // month, since both sides cut to %Y-%m. The upper bound is exclusive.
                query += "strftime('" + dbgrouping + "', date) >= strftime('" + dbgrouping + "',  '" + betweenFrom + "') AND ";
                query += "strftime('" + dbgrouping + "', date) < strftime('" + dbgrouping + "',  '" + betweenTo + "') ";

                query += "AND deviceaddress=" + Convert.ToInt32(info.DeviceAddress) + " ";
                query += "GROUP BY strftime('" + groupBy + "', date) ";            // group by date

                query += "ORDER BY strftime('" + dbgrouping + "', date);";   // date increasing


                // A ChartInfo with no channels adds no table, so resultsData can hold fewer tables
                // than chartInfos.
                if (info.Channels.Length > 0)
                {
                    DataTable dt = helpers.ConvertColumnToDateTime(helpers.GetDataTable(query, info.DeviceAddress), "date");
                    resultsData.Tables.Add(dt);
                }

            }

            // These are the bounds from the last loop pass, which match every pass.
            DateTime minDays = DateTime.Parse(betweenFrom);
            DateTime maxDays = DateTime.Parse(betweenTo);

            return new KWHResults(resultsData, chartInfos, chartWidth, chartHeight, dateFormatString, minDays, maxDays, dateType, isStacked);

        }

        /// <summary>
        /// Sums one device's hourly rows over the last subtractDays days, grouped per day. A value
        /// of 1 groups per hour instead and reports as Daily. betweenFrom holds today and betweenTo
        /// the earlier day.
        /// </summary>
        [WebMethod(true)]
        public KWHResults GetDaysKWH(ChartInfo chartInfo, int chartWidth, int chartHeight, int subtractDays)
        {
            DateTime currentTime = DateTime.Now;
            DateTime currentday = DateTime.Now.Subtract(new TimeSpan(subtractDays, 0, 0, 0));


            string betweenFrom = string.Format("{0:yyyy-MM-dd}", currentTime);
            string betweenTo = string.Format("{0:yyyy-MM-dd}", currentday);

            string groupBy = "%Y-%m-%d 00:00:00";

            string dateFormat = "MMM dd";
            DateType dtype = DateType.Weekly;

            if (subtractDays == 1)
            {
                groupBy = "%Y-%m-%d %H:00:00";
                dateFormat = "T";
                dtype = DateType.Daily;
            }

            string query = string.Empty;

            query += "SELECT ";
            foreach (string channel in chartInfo.Channels)
            {
                string column = QuoteIdentifier(channel);
                // PER MINUTE 
                if (groupBy == "minute")
                {
                    query += "max(" + column + ") - min(" + column + ") as " + column + ", ";
                }
                else
                {
                    query += "sum(" + column + ") as " + column + ", ";

                }
            }

            query += "  strftime('" + groupBy + "', date) as date ";


            query += " FROM monitordata_hourly WHERE ";

            // This is a text comparison, and a bare day sorts before the same day with a time
            // appended. So the earlier day itself is left out and today is kept. For example,
            // subtractDays 7 covers the seven days ending today.
            query += "date(date) > strftime('" + groupBy + "',  '" + betweenTo + "') AND ";
            query += "date(date) <= strftime('" + groupBy + "',  '" + betweenFrom + "') ";

            query += "AND deviceaddress=" + Convert.ToInt32(chartInfo.DeviceAddress) + " ";
            query += "GROUP BY strftime('" + groupBy + "', date) ";            // group by date

            query += "ORDER BY strftime('" + groupBy + "', date);";   // date increasing


            // Get Results
            DataSet resultsData = new DataSet("FinalResults");

            DataTable dt = helpers.ConvertColumnToDateTime(helpers.GetDataTable(query, chartInfo.DeviceAddress), "date");

            resultsData.Tables.Add(dt);

            // KWHResults takes an array, so the single ChartInfo is wrapped.
            ChartInfo[] allInfos = { chartInfo };

            // The earlier day, currentday, is the start and currentTime the end.
            return new KWHResults(resultsData, allInfos, chartWidth, chartHeight, dateFormat, currentday, currentTime, dtype, false);
        }
        [WebMethod(true)]
        public KWHResults GetHourlyKWH(string date, string hour, int chartWidth, int chartHeight, ChartInfo[] chartInfos, Boolean isStacked)
        {
            DateTime dateTime = DateTime.Parse(date);
            // The hour is added to midnight of the parsed date, e.g. "14" gives 14:00. A
            // non-numeric hour throws.
            dateTime = dateTime.AddHours(Convert.ToInt32(hour));
            return getKWHResults(dateTime, DateType.Hourly, chartInfos, chartWidth, chartHeight, isStacked);
        }

        [WebMethod(true)]
        public KWHResults GetDailyKWH(string date, int chartWidth, int chartHeight, ChartInfo[] chartInfos, Boolean isStacked)
        {
            DateTime dateTime = DateTime.Parse(date);

            return getKWHResults(dateTime, DateType.Daily, chartInfos, chartWidth, chartHeight, isStacked);
        }

        [WebMethod(true)]
        public KWHResults GetWeeklyKWH(string date, int chartWidth, int chartHeight, ChartInfo[] chartInfos, Boolean isStacked)
        {
            DateTime dateTime = DateTime.Parse(date);

            // The start moves back five days, so the seven-day window runs from five days before
            // the date through the day after it.
            return getKWHResults(dateTime.Subtract(new TimeSpan(5, 0, 0, 0)), DateType.Weekly, chartInfos, chartWidth, chartHeight, isStacked);
        }

        [WebMethod(true)]
        public KWHResults GetMonthlyKWH(string date, int chartWidth, int chartHeight, ChartInfo[] chartInfos, Boolean isStacked)
        {
            DateTime dateTime = DateTime.Parse(date);

            return getKWHResults(dateTime, DateType.Monthly, chartInfos, chartWidth, chartHeight, isStacked);
        }

        [WebMethod(true)]
        public KWHResults GetYearlyKWH(int chartWidth, int chartHeight, ChartInfo[] chartInfos, Boolean isStacked)
        {
            // A fixed start means the six yearly groups do not move with the current date.
            DateTime dateTime = DateTime.Parse("01/01/2009");


            return getKWHResults(dateTime, DateType.Yearly, chartInfos, chartWidth, chartHeight, isStacked);
        }


        [WebMethod(true)]
        public ApplicationInfo GetApplicationInfo(string applicationID)
        {
            // Disabled channels are hidden here. GetApplicationInfoAll keeps them but carries no
            // WebMethod attribute, so it is not a service operation.
            return new ApplicationInfo(GetApplicationInfoDataTable(applicationID), false);
        }

        public ApplicationInfo GetApplicationInfoAll(string applicationID)
        {
            return new ApplicationInfo(GetApplicationInfoDataTable(applicationID), true);
        }

        public DataTable GetApplicationInfoDataTable(string applicationID)
        {
            return helpers.GetApplicationInfos(applicationID);
        }

        [WebMethod(true)]
        public ConsumptionResult GetConsumtion(string applicationID, Double target, int month, int year, int chartWidth, int chartHeight)
        {
            // Doubling quotes keeps the id inside the SQL string literal.
            string safeApplicationID = (applicationID ?? string.Empty).Replace("'", "''");
            string channelQuery = "SELECT * FROM applicationinfo WHERE applicationid ='" + safeApplicationID + "';";

            DataTable appInfos = helpers.GetDataTable(channelQuery);

            int numDaysInMonth = DateTime.DaysInMonth(year, month);

            string query = string.Empty;

            // The panel type picks which kWh column, or the sum of both, is totalled. A type not
            // listed keeps ch1kwh.
            TotalPanelType totalPanelType = helpers.GetTotalPanelType(applicationID);


            string monthSum = "sum(ch1kwh)";
            // get the column name
            switch (totalPanelType) {

                case TotalPanelType.CH1:
                    monthSum = "sum(ch1kwh)";
                    break;
                case TotalPanelType.CH2:
                    monthSum = "sum(ch2kwh)";
                    break;
                case TotalPanelType.CH1CH2:
                    monthSum = "sum(ch1kwh+ch2kwh)";
                    break;
            }
            
            string monthString = helpers.NumberToString(month);
            // One SELECT per device is appended, each ending in a semicolon, and the whole batch
            // runs in one GetDataSet call. An application with no rows leaves the query empty.
            foreach (DataRow row in appInfos.Rows)
            {
                int deviceAddress = Convert.ToInt32(row["deviceaddress"]);

                query += " SELECT  " + monthSum + " as kwh,  strftime('%Y-%m-%d',date) as days ";

                query += " FROM monitordata_hourly  WHERE date(date) BETWEEN  ";
                // BETWEEN includes both ends, from day 1 through the month's last day, e.g. day 29
                // for February in a leap year.
                query += " date('" + year + "-" + monthString + "-01') AND  date('" + year + "-" + monthString + "-" + numDaysInMonth + "')";
                query += " AND deviceaddress = " + deviceAddress;
                query += " GROUP BY days ORDER BY days ASC;";

            }


            DataSet results = helpers.GetDataSet(query);


            foreach (DataTable t in results.Tables)
            {
                // GROUP BY days makes each day appear once, so days can serve as the key for
                // per-day lookups.
                t.PrimaryKey = new DataColumn[] { t.Columns["days"] };
            }


            return new ConsumptionResult(applicationID, results, target, chartWidth, chartHeight, month, year);

        }


        [WebMethod(true)]
        public ConsumptionResult GetConsumtionDate(string applicationID, Double target, string selecteddate, int chartWidth, int chartHeight)
        {

            string panelColumn = "";
            // The helper returns the primary device row and, through panelColumn, the column to
            // sum.
            DataRow deviceInfoRow = helpers.GetPrimaryDeviceInfo(applicationID, out panelColumn);

            string query = string.Empty;

            DateTime seldateTime = DateTime.Parse(selecteddate);

            string rdatetime = string.Format("{0:yyyy-MM-dd HH:mm:ss}", seldateTime);

            int deviceAddress = Convert.ToInt32(deviceInfoRow["deviceaddress"]);

            query += " SELECT  sum(" + panelColumn + ") as kwh,  strftime('%Y-%m-%d',date) as days ";

            query += " FROM monitordata_hourly  WHERE date(date) BETWEEN  ";
            // Both ends are included, so the range runs from the selected day through the same day
            // a month later.
            query += " date('" + rdatetime + "') AND  date('" + rdatetime + "','+1 month')";
            query += " AND deviceaddress = " + deviceAddress;
            query += " GROUP BY days ORDER BY days ASC;";

            

            DataSet results = helpers.GetDataSet(query);


            foreach (DataTable t in results.Tables)
            {
                t.PrimaryKey = new DataColumn[] { t.Columns["days"] };
            }


            return new ConsumptionResult(applicationID, results, target, chartWidth, chartHeight, selecteddate);

        }




        [WebMethod(true)]
        public double GetCurrentWatt(string applicationID) {

            DataTable dt = GetApplicationInfoDataTable(applicationID);

            // Uses the first device only; an empty table throws.
            DataRow infoRow = dt.Rows[0];
            int deviceaddress=Convert.ToInt32(infoRow["deviceaddress"]);


            // The latest row is chosen by highest id, not by date, and only ch1watt is read. A
            // device with no readings makes Rows[0] throw.
            string query = "SELECT ch1watt FROM monitordata_minute Where deviceaddress = " + deviceaddress + " ORDER BY id DESC LIMIT 1";

            DataTable latestReading = helpers.GetDataTable(query);



            return Convert.ToDouble(latestReading.Rows[0]["ch1watt"]);
        }


        [WebMethod(true)]
        public ChannelSummary GetSummary(string applicationID, Channel channel)
        {

            return new ChannelSummary(applicationID, channel);
        }



        /// <summary>
        /// Removes the last path segment (the service file) from the request URL and appends
        /// chart.ashx with a fresh GUID. The image bytes wait in session under that GUID, so the
        /// image request must share this session to find them.
        /// </summary>
        public string GetImageURL(byte[] imageBytes) {
            string id = System.Guid.NewGuid().ToString();


            Uri uri = Context.Request.Url;
            string requestPath=System.IO.Path.GetFileName(uri.LocalPath);
            int endindex = uri.AbsoluteUri.LastIndexOf(requestPath);


            string imageURL=uri.AbsoluteUri.Remove(endindex);
            imageURL = imageURL+"chart.ashx?ID="+id;

            HttpContext.Current.Session[id] = imageBytes;



            return imageURL;
        }




    }
}
