/*
 * Computes one monitored channel's energy and cost figures for display, all during construction.
 * calculate reads the whole-house channel of the primary device, the flat kWh rate, and the
 * channel's image and description. It then runs three SQL queries over monitordata_hourly: 31
 * dates of whole-house daily totals, 31 dates of the channel's daily totals, and a 31-date window
 * ending 30 days back. Today, yesterday and past-seven-day figures are picked from the channel's
 * daily rows. The two averages give the channel's share of house consumption, and the results land
 * in the public fields.
 */
using System;
using System.Data;
using System.IO;

namespace Website.MonitorDataService.Classes
{
    /// <summary>
    /// Public fields default to 0 or empty text, and a figure keeps its default when no row covers
    /// its period.
    /// </summary>
    public class ChannelSummary
    {
        public string ImageURL = String.Empty;
        public string ImageFileName = "";
        public String ChannelDescription = "";        
        public double AverageDailyEnergy;
        public double AverageDailyEnergyCost;
        public double PercentOfTotalHouseConsumption;
        public double UseDuringNonPeekHours;
        public double UseDuringMidPeekHours;
        public double UseDuringPeekHours;
        public double EnergyToday;
        public double EnergyTodayCost;
        public double EnergyYesterday;
        public double EnergyYesterdayCost;
        public double EnergyPast7Days;
        public double EnergyPast7DaysCost;
        public double EnergyPrevious30;
        public double EnergyPrevious30Cost;
        public double PowerNow;
        public double PowerPeek;
        /// <summary>
        /// Set with applicationID by the two-argument constructor, before calculate reads both.
        /// </summary>
        Channel channel;
        public string applicationID;

        /// <summary>
        /// Leaves every figure at its default; calculate is not run.
        /// </summary>
        public ChannelSummary() {}

        /// <summary>
        /// Fields must be assigned before calculate, since it reads channel and applicationID
        /// straight away.
        /// </summary>
        public ChannelSummary(string appID, Channel chan)
        {
            applicationID = appID;
            channel = chan;
            calculate();
        }

        private void calculate()
        {
            Helpers _helper = new Helpers();
            // get channel and primary energy device
            int _deviceAddress = channel.DeviceAddress;
            // Column holding this channel's readings; a channel named ch2 gives ch2kwh, and the
            // same text names the summed column in the query.
            string _channelName = channel.Name + "kwh";
            DateTime _now = DateTime.Now;
            // The same yyyy-MM-dd text serves as the SQLite date() bound and as the key for
            // matching today's row.
            string _today = String.Format("{0:yyyy-MM-dd}", _now);


            string _totalPanelChannel;
            // The out parameter also returns the name of the whole-house channel column on the
            // primary device.
            DataRow _primaryDevice = _helper.GetPrimaryDeviceInfo(applicationID, out _totalPanelChannel);
            int _deviceAddressPrimaryEnergyDevice = Convert.ToInt32(_primaryDevice["deviceaddress"]);
            DataRow _appSettings = _helper.GetApplicationSettings(applicationID);
            // One flat rate; every cost below is a kWh figure times this value.
            double _cost = Convert.ToDouble(_appSettings["kwhcost1"]);


            DataRow _appInfo = _helper.GetApplicationInfo(applicationID, _deviceAddress);
            // Per-channel columns in the application row are named by the channel name plus image
            // or desc.
            ImageFileName = _appInfo[channel.Name + "image"].ToString();
            ChannelDescription = _appInfo[channel.Name + "desc"].ToString();


            // Make sure there's an image
            string _imagePath = Path.Combine(_helper.GetDatabasePath(), "noimagefound.gif");


            // Get the image that represents the channel
            byte[] _bytes = ImageUtil.GetImageBytes(ImageFileName, _imagePath);
            MonitorDataRetriever _retriever = new MonitorDataRetriever();
            ImageURL = _retriever.GetImageURL(_bytes);
            




            string _houseSql = string.Empty;
            // Sums the whole-house channel of the primary device per calendar day, from 30 days
            // before today through today, so at most 31 dates.
            _houseSql += " SELECT date( date) as date, sum(" + _totalPanelChannel + ") as ch1kwh";
            _houseSql += " FROM monitordata_hourly";
            _houseSql += " WHERE date(date) >= date('" + _today + "','-30 day')";
            _houseSql += " AND date(date) <= date('" + _today + "')";
            _houseSql += " AND deviceaddress = " + _deviceAddressPrimaryEnergyDevice;
            _houseSql += " GROUP BY date(date)";
            
            // The date column is converted here, but the channel table below is left as text.
            DataTable _ptable = _helper.ConvertColumnToDateTime(_helper.GetDataTable(_houseSql), "date");

            // With no whole-house rows nothing below runs: every energy and cost field stays 0,
            // while the image and description are already set.
            if (_ptable.Rows.Count == 0)
                return;
            // Daily total of the total panel channel on the primary device, taken as the
            // whole-house consumption that the channel's share is measured against.
            double _avgPrimary = Convert.ToDouble(_ptable.Compute("AVG(ch1kwh)",""));
            






            
            string _sql = string.Empty;
            // Same 31-date window as the house query, but for the channel's own device; date stays
            // text, which the string match and ParseExact below depend on.
            _sql += " SELECT date(date) as date, sum(ch1kwh) as ch1kwh, sum(" + _channelName + ") as " + _channelName;
            _sql += " FROM monitordata_hourly";
            _sql += " WHERE deviceaddress = " + _deviceAddress;
            _sql += " AND date(date) >= date('" + _today + "','-30 day')";
            _sql += " AND date(date) <= date('" + _today + "')";
            _sql += " GROUP BY date(date)";



            DataTable _table = _helper.GetDataTable(_sql);           
            string _avgExp = "AVG(" + _channelName + ")";
            // The average is over days that have rows, not over 31 days, so days with no readings
            // do not pull it down; with no rows at all it is 0.
            object _avgValue = _table.Compute(_avgExp, "");
            double _avg = _avgValue == DBNull.Value ? 0 : Convert.ToDouble(_avgValue);
            







            System.Collections.Generic.List<DataRow> _todayList = new System.Collections.Generic.List<DataRow>();
            DataRow[] _energyToday = new DataRow[0];
            foreach (DataRow row in _table.Rows)
            {
                string _day = row["date"].ToString();
                // Dates are matched as text, so this relies on date(date) in SQLite returning
                // yyyy-MM-dd, the same shape as _today.
                if (_day == _today)
                {
                    _todayList.Add(row);
                }
            }
            _energyToday = _todayList.ToArray();
            if (_energyToday.Length > 0)
            {
                // GROUP BY date gives at most one row per date, so the first match holds the whole
                // day.
                DataRow _rowToday = _energyToday[0];
                EnergyToday = Math.Round(Convert.ToDouble(_rowToday[_channelName]), 2);
                // Cost is taken from the rounded kWh: 3.456 kWh rounds to 3.46, and at 0.12 per
                // kWh 0.4152 rounds to 0.42.
                EnergyTodayCost = Math.Round(EnergyToday * _cost, 2);
            }





            // Subtracting a TimeSpan lets DateTime handle month and year boundaries before
            // formatting.
            string _yesterday = String.Format("{0:yyyy-MM-dd}", _now.Subtract(new TimeSpan(1, 0, 0, 0)));
            
            System.Collections.Generic.List<DataRow> _yesterdayList = new System.Collections.Generic.List<DataRow>();
            DataRow[] _energyYesterday = new DataRow[0];
            foreach (DataRow row in _table.Rows)
            {
                string _day = row["date"].ToString();
                if (_day == _yesterday)
                {
                    _yesterdayList.Add(row);
                }
            }
            _energyYesterday = _yesterdayList.ToArray();
            if (_energyYesterday.Length > 0)
            {
                DataRow _rowYesterday = _energyYesterday[0];
                EnergyYesterday = Math.Round(Convert.ToDouble(_rowYesterday[_channelName]), 2);
                EnergyYesterdayCost = Math.Round(EnergyYesterday * _cost, 2);
            }






            // Keeps the current time of day, while parsed rows sit at midnight. At 14:00 the row
            // dated seven days back is excluded, so at most seven dates count: six earlier days
            // plus today.
            DateTime _past7Start = _now.Subtract(new TimeSpan(7, 0, 0, 0));


            DataRow[] _past7Days = new DataRow[0];
            System.Collections.Generic.List<DataRow> _past7DaysList = new System.Collections.Generic.List<DataRow>();
            foreach (DataRow row in _table.Rows)
            {               
                string _format = "yyyy-MM-dd";
                // Throws FormatException if a date value is not exactly yyyy-MM-dd.
                DateTime _parsedTime = DateTime.ParseExact(row["date"].ToString(), _format, System.Globalization.CultureInfo.InvariantCulture);
                if (_parsedTime >= _past7Start)
                {
                    _past7DaysList.Add(row);
                }
            }




            _past7Days = _past7DaysList.ToArray();
            if (_past7Days.Length > 0)
            {
                double _total = 0;
                foreach (DataRow row in _past7Days)
                {
                    double _val = Convert.ToDouble(row[_channelName]);
                    _total += _val;
                }
                EnergyPast7Days = Math.Round(_total, 2);
                // Unlike today and yesterday, the cost here uses the unrounded total.
                EnergyPast7DaysCost = Math.Round(_total * _cost, 2);
            }






            // Covers 60 to 30 days before now inclusive, 31 dates; it needs its own query because
            // it reaches past the range _table holds.
            string _previousFrom = String.Format("{0:yyyy-MM-dd}", _now.Subtract(new TimeSpan(60, 0, 0, 0)));
            string _previousTo = String.Format("{0:yyyy-MM-dd}", _now.Subtract(new TimeSpan(30, 0, 0, 0)));



            string _previousSql = string.Empty;
            _previousSql += " SELECT date(date) as date, sum(ch1kwh) as ch1kwh, sum(" + _channelName + ") as " + _channelName;
            _previousSql += " FROM monitordata_hourly";
            _previousSql += " WHERE deviceaddress = " + _deviceAddress;
            _previousSql += " AND date(date) >= date('" + _previousFrom + "')";
            _previousSql += " AND date(date) <= date('" + _previousTo + "')";
            _previousSql += " GROUP BY date( date)";


            DataTable _prev30Days = _helper.ConvertColumnToDateTime(_helper.GetDataTable(_previousSql), "date");
            if (_prev30Days.Rows.Count > 0)
            {
                string _sumExp = "SUM(" + _channelName + ")";
                // The row-count guard ensures Compute has rows to sum.
                double _totalPrev30 = Convert.ToDouble(_prev30Days.Compute(_sumExp, ""));
                EnergyPrevious30 = Math.Round(_totalPrev30, 2);
                EnergyPrevious30Cost = Math.Round(_totalPrev30 * _cost, 2);
            }


            


            // Calculate meter's average daily kwh usage
            AverageDailyEnergy = Math.Round(_avg, 2);
            AverageDailyEnergyCost = Math.Round(_avg * _cost, 2);
            // The channel's average daily use as a share of the whole-house average; for example
            // 4.5 / 30 * 100 = 15. Both averages cover only the days that returned rows.
            PercentOfTotalHouseConsumption = Math.Round((_avg / _avgPrimary) * 100, 2);


            // Each query has closed the connection already; this closes it on the full path too.
            _helper.CloseConnection();
        }
    }
}
