/*
 * Computes a usage summary for one monitor channel: today's, yesterday's, past-seven-day,
 * previous-thirty-day and average daily kWh, each with a cost at the application's kwhcost1 rate,
 * plus the channel's share of whole-house use. The two-argument constructor runs calculate at
 * once, while the parameterless one leaves every figure at zero. calculate finds the whole-house
 * device through GetPrimaryDeviceInfo and stores the channel image in session via
 * MonitorDataRetriever.GetImageURL. It then queries monitordata_hourly grouped by day and filters
 * those daily rows in memory for each period.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Web.UI.DataVisualization.Charting;
using System.Data.SQLite;
using System.IO;


namespace MonitorDataService
{
    public class ChannelSummary
    {


        public double AverageDailyEnergy = 0;
        public double AverageDailyEnergyCost = 0;
        public double PercentOfTotalHouseConsumption = 0;
        public double UseDuringNonPeekHours = 0;
        public double UseDuringMidPeekHours = 0;
        public double UseDuringPeekHours = 0;

        public double EnergyToday = 0;
        public double EnergyTodayCost = 0;

        public double EnergyYesterday = 0;
        public double EnergyYesterdayCost = 0;

        public double EnergyPast7Days = 0;
        public double EnergyPast7DaysCost = 0;

        public double EnergyPrevious30 = 0;
        public double EnergyPrevious30Cost = 0;

        public double PowerNow = 0;
        public double PowerPeek = 0;


        public string ChannelDescription = "";
        public string ImageURL = string.Empty;
        public string ImageFileName = "";
        /// <summary>
        /// Set only by the two-argument constructor; calculate reads its DeviceAddress and Name.
        /// </summary>
        Channel channel;
        public string applicationID;

        public ChannelSummary()
        {

        }

        public ChannelSummary(string appID, Channel chan)
        {
            this.applicationID = appID;
            this.channel = chan;
            calculate();
        }

        void calculate()
        {

            Helpers helpers = new Helpers();
            int deviceaddress = channel.DeviceAddress;
            // The kWh column is the channel name plus kwh, e.g. ch2 gives ch2kwh; SQL uses the
            // quoted form, while DataTable lookups use the plain name that the alias produces.
            string chan = channel.Name + "kwh";
            string quotedChan = MonitorDataRetriever.QuoteIdentifier(chan);

            DateTime nowTime = DateTime.Now;
            string now = string.Format("{0:yyyy-MM-dd}", nowTime);

            string channelForTotalPanel;
            DataRow info = helpers.GetPrimaryDeviceInfo(applicationID, out channelForTotalPanel);

            int totalHouseDeviceAddress = Convert.ToInt32(info["deviceaddress"]);

            DataRow appSettings = helpers.GetApplicationSettings(applicationID);
            // kwhcost1 is the single per-kWh rate applied to every cost figure below.
            double cost = Convert.ToDouble(appSettings["kwhcost1"]);

            DataRow appInfo = helpers.GetApplicationInfo(applicationID, deviceaddress);

            // The image and description columns are also built from the channel name, e.g.
            // ch2image and ch2desc.
            ImageFileName =  appInfo[channel.Name + "image"].ToString();
            ChannelDescription = appInfo[channel.Name + "desc"].ToString();

            string fileSystemBase = helpers.GetDatabasePath();

            string photoNotFoundFilePhysical = Path.Combine(fileSystemBase, "noimagefound.gif");

            // The noimagefound.gif path under the database directory is passed as the fallback
            // image file.
            byte[] imageBytes = ImageUtil.GetImageBytes(ImageFileName, photoNotFoundFilePhysical);

            MonitorDataRetriever retrieverService = new MonitorDataRetriever();

            // A fresh service instance still reaches the current request's session through its
            // Context, so the returned URL works within the caller's session.
            ImageURL = retrieverService.GetImageURL(imageBytes);

            string consumptionSQL = string.Empty;

            // Whole-house kWh per day from 30 days ago through today, summing the expression from
            // GetPrimaryDeviceInfo and always aliased ch1kwh.
            consumptionSQL += " SELECT date( date) as date, sum(" + channelForTotalPanel + ") as ch1kwh";
            consumptionSQL += " FROM monitordata_hourly";
            consumptionSQL = consumptionSQL + " WHERE date(date) >= date('" + now + "','-30 day')";
            consumptionSQL = consumptionSQL + " AND date(date) <= date('" + now + "')";
            consumptionSQL = consumptionSQL + " AND deviceaddress = " + totalHouseDeviceAddress;
            consumptionSQL += " GROUP BY date(date)";

            DataTable totalConsumption = helpers.ConvertColumnToDateTime(helpers.GetDataTable(consumptionSQL), "date");

            // Without whole-house data every energy figure stays zero; only the image and
            // description fields have been filled.
            if (totalConsumption.Rows.Count == 0)
            {
                return;
            }
            // Average daily kWh of the total panel channel, the whole house, over the last 30 days;
            // the percentage below divides by it.
            double totalHouseAvg = Convert.ToDouble(totalConsumption.Compute("AVG(ch1kwh)", ""));

            string sql = string.Empty;
            // Same window for the channel's own device, one row per day; this table is not
            // converted, so its date column stays yyyy-MM-dd text and matches the string
            // comparisons below.
            sql += " SELECT date(date) as date, sum(ch1kwh) as ch1kwh, sum(" + quotedChan + ") as " + quotedChan;
            sql += " FROM monitordata_hourly";
            sql = sql + " WHERE deviceaddress = " + deviceaddress;
            sql = sql + " AND date(date) >= date('" + now + "','-30 day')";
            sql = sql + " AND date(date) <= date('" + now + "')";
            sql += " GROUP BY date(date)";

            DataTable results = helpers.GetDataTable(sql);

            string avgCh = "AVG(" + chan + ")";
            // With no rows for the channel's device the average is 0.
            object avgValue = results.Compute(avgCh, "");
            double avg = avgValue == DBNull.Value ? 0 : Convert.ToDouble(avgValue);

            //get today

            List<DataRow> filterRows = new List<DataRow>();
            DataRow[] filteredRows = new DataRow[0];

            foreach (DataRow row in results.Rows)
            {
                var date = row["date"].ToString();


                // GROUP BY date leaves at most one row per day, so only the first match is ever
                // used.
                if (date == now)
                {
                    filterRows.Add(row);
                }

            }

            filteredRows = filterRows.ToArray();

            if(filteredRows.Length > 0){
                DataRow row = filteredRows[0];
                EnergyToday = Math.Round(Convert.ToDouble(row["" + chan + ""]), 2);

                // Cost uses the already rounded kWh: 3.456 rounds to 3.46, which at 0.12 per kWh
                // gives 0.4152, stored as 0.42.
                EnergyTodayCost = Math.Round(EnergyToday * cost, 2);
            }
            DateTime yesterday = nowTime.Subtract(new TimeSpan(1, 0, 0, 0));

            string yesterdayDate = string.Format("{0:yyyy-MM-dd}", yesterday);
            filterRows = new List<DataRow>();
            filteredRows = new DataRow[0];

            foreach (DataRow row in results.Rows)
            {
                var date = row["date"].ToString();

                if (date == yesterdayDate)
                {
                    filterRows.Add(row);
                }

            }

            filteredRows = filterRows.ToArray();
            if (filteredRows.Length > 0)
            {
                DataRow row = filteredRows[0];
                EnergyYesterday = Math.Round(Convert.ToDouble(row["" + chan + ""]), 2);
                EnergyYesterdayCost = Math.Round(EnergyYesterday * cost, 2);
            }

            DateTime past7 = nowTime.Subtract(new TimeSpan(7, 0, 0, 0));

            DataRow[] past7DaysRows = new DataRow[0];

            filterRows = new List<DataRow>();

            string format = "yyyy-MM-dd";
            foreach (DataRow row in results.Rows)
            {
                var date = DateTime.ParseExact(row["date"].ToString(), format, System.Globalization.CultureInfo.InvariantCulture);
                // past7 keeps the current time of day while parsed row dates are midnight, so at
                // 10:00 on day 10 the cutoff is day 3 at 10:00 and days 4 to 10 are summed.
                if (date >= past7)
                {
                    filterRows.Add(row);
                }

            }

            past7DaysRows = filterRows.ToArray();

            if (past7DaysRows.Length > 0)
            {

                Double sum = 0;
                foreach (DataRow row in past7DaysRows)
                {
                    Double kwh = Convert.ToDouble(row[chan]);
                    sum += kwh;

                }
                EnergyPast7Days = Math.Round(sum, 2);
                EnergyPast7DaysCost = Math.Round(sum * cost, 2);
            }

            DateTime last60 = nowTime.Subtract(new TimeSpan(60, 0, 0, 0));
            DateTime last30 = nowTime.Subtract(new TimeSpan(30, 0, 0, 0));

            string last60DaysDate = string.Format("{0:yyyy-MM-dd}", last60);
            string last30DaysDate = string.Format("{0:yyyy-MM-dd}", last30);

            string sql2 = string.Empty;

            sql2 += " SELECT date(date) as date, sum(ch1kwh) as ch1kwh, sum(" + quotedChan + ") as " + quotedChan;
            sql2 += " FROM monitordata_hourly";
            sql2 = sql2 + " WHERE deviceaddress = " + deviceaddress;
            // Both bounds are inclusive, from the day 60 days ago through the day 30 days ago,
            // which is also the first day of the 30-day window above.
            sql2 = sql2 + " AND date(date) >= date('" + last60DaysDate + "')";
            sql2 = sql2 + " AND date(date) <= date('" + last30DaysDate + "')";
            sql2 += " GROUP BY date( date)";

            DataTable last60DaysData = helpers.ConvertColumnToDateTime(helpers.GetDataTable(sql2), "date");

            if (last60DaysData.Rows.Count > 0)
            {
                string sumCh = "SUM(" + chan + ")";
                double previous30 = Convert.ToDouble(last60DaysData.Compute(sumCh, ""));

                EnergyPrevious30 = Math.Round(previous30, 2);

                EnergyPrevious30Cost = Math.Round((previous30 * cost), 2);

            }

            // The average counts only days that have rows, so days without data don't lower it; a
            // channel average of 5 against a house average of 20 gives a share of 25.
            AverageDailyEnergy = Math.Round(avg, 2);
            AverageDailyEnergyCost = Math.Round(avg * cost, 2);
            PercentOfTotalHouseConsumption = Math.Round((avg / totalHouseAvg) * 100, 2);
            helpers.CloseConnection();
        }

    }

}
