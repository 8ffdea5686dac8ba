using System;
using System.Data;
using System.IO;

namespace Website.MonitorDataService.Classes
{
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
        Channel channel;
        public string applicationID;

        public ChannelSummary() {}

        /// <summary>
        /// Every figure is computed here in the constructor, so building the object runs the
        /// database queries; the parameterless constructor leaves every figure at zero and both
        /// strings empty.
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
            // Hourly rows store each channel's energy in a column named after the channel plus
            // "kwh", so a channel named "ch2" is read from column "ch2kwh".
            string _channelName = channel.Name + "kwh";
            DateTime _now = DateTime.Now;
            string _today = String.Format("{0:yyyy-MM-dd}", _now);


            string primaryDeviceType;                        
            DataRow _pRow = _helper.GetPrimaryDeviceInfo(applicationID, out primaryDeviceType);
            int _deviceAddressPrimaryEnergyDevice = Convert.ToInt32(_pRow["deviceaddress"]);
            DataRow _aRow = _helper.GetApplicationSettings(applicationID);
            // A single rate, kwhcost1, prices every cost figure; EnergyToday 4.25 kWh at 0.12
            // gives a cost of 0.51.
            double _cost = Convert.ToDouble(_aRow["kwhcost1"]);


            DataRow _appInfo = _helper.GetApplicationInfo(applicationID, _deviceAddress);
            ImageFileName = _appInfo[channel.Name + "image"].ToString();
            ChannelDescription = _appInfo[channel.Name + "desc"].ToString();


            // Make sure there's an image
            string _imagePath = Path.Combine(_helper.GetDatabasePath(), "noimagefound.gif");
            string _imageName = _imagePath;


            // Get the image that represents the channel
            byte[] _bytes = ImageUtil.GetImageBytes(ImageFileName, _imageName);
            MonitorDataRetriever _retriever = new MonitorDataRetriever();
            string _URL = _retriever.GetImageURL(_bytes);
            ImageURL = _URL;
            




            string _sql2 = string.Empty;
            _sql2 += " SELECT date( date) as date, sum(" + primaryDeviceType + ") as ch1kwh";
            _sql2 += " FROM monitordata_hourly";
            // The window is the 31 calendar days from today minus 30 through today, so today's
            // partial day counts toward the average.
            _sql2 += " WHERE date(date) >= date('" + _today + "','-30 day')";
            _sql2 += " AND date(date) <= date('" + _today + "')";
            _sql2 += " AND deviceaddress = " + _deviceAddressPrimaryEnergyDevice;
            _sql2 += " GROUP BY date(date)";
            
            DataTable _ptable = _helper.ConvertColumnToDateTime(_helper.GetDataTable(_sql2), "date");

            // With no primary-device rows there is no denominator for the household share, so the
            // method returns early and leaves every figure at zero and CloseConnection uncalled;
            // only ImageURL, ImageFileName and ChannelDescription have been set by then.
            if (_ptable.Rows.Count == 0)
                return;
            // Daily total of the total panel channel on the primary device, taken as the
            // whole-house consumption that the channel's share is measured against.
            double _avgPrimary = Convert.ToDouble(_ptable.Compute("AVG(ch1kwh)",""));
            






            
            string _sql = string.Empty;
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
            







            string _dateString = string.Format("{0:yyyy-MM-dd}", _now);
            System.Collections.Generic.List<DataRow> _list1 = new System.Collections.Generic.List<DataRow>();
            DataRow[] _energyToday = new DataRow[0];
            foreach (DataRow row in _table.Rows)
            {
                string _day = row["date"].ToString();
                // Dates are matched as text, so this relies on date(date) in SQLite returning
                // yyyy-MM-dd, the same shape as _dateString.
                if (_day == _dateString)
                {
                    _list1.Add(row);
                }
            }
            _energyToday = _list1.ToArray();
            if (_energyToday.Length > 0)
            {
                DataRow _rowToday = _energyToday[0];
                EnergyToday = Math.Round(Convert.ToDouble(_rowToday[_channelName]), 2);
                EnergyTodayCost = Math.Round(EnergyToday * _cost, 2);
            }





            TimeSpan _span2 = new TimeSpan(1, 0, 0, 0);
            DateTime _date2 = _now.Subtract(_span2);
            string _yesterday = String.Format("{0:yyyy-MM-dd}", _date2);
            
            System.Collections.Generic.List<DataRow> _list2 = new System.Collections.Generic.List<DataRow>();
            DataRow[] _energyYesterday = new DataRow[0];
            foreach (DataRow row in _table.Rows)
            {
                string _day = row["date"].ToString();
                if (_day == _yesterday)
                {
                    _list2.Add(row);
                }
            }
            _energyYesterday = _list2.ToArray();
            if (_energyYesterday.Length > 0)
            {
                DataRow _rowYesterday = _energyYesterday[0];
                EnergyYesterday = Math.Round(Convert.ToDouble(_rowYesterday[_channelName]), 2);
                EnergyYesterdayCost = Math.Round(EnergyYesterday * _cost, 2);
            }






            // This cutoff keeps the current time of day, while the parsed row dates are at
            // midnight, so the day exactly seven days back is left out; with today included, the
            // total covers seven calendar days.
            TimeSpan _span3 = new TimeSpan(7, 0, 0, 0);
            DateTime _date3 = _now.Subtract(_span3);
            string _day2 = String.Format("{0:yyyy-MM-dd}", _date3);


            DataRow[] _past7Days = new DataRow[0];
            System.Collections.Generic.List<DataRow> _list3 = new System.Collections.Generic.List<DataRow>();
            foreach (DataRow row in _table.Rows)
            {               
                string _format = "yyyy-MM-dd";
                DateTime _parsedTime = DateTime.ParseExact(row["date"].ToString(), _format, System.Globalization.CultureInfo.InvariantCulture);
                if (_parsedTime >= _date3)
                {
                    _list3.Add(row);
                }
            }




            _past7Days = _list3.ToArray();
            if (_past7Days.Length > 0)
            {
                double _total = 0;
                foreach (DataRow row in _past7Days)
                {
                    double _val = Convert.ToDouble(row[_channelName]);
                    _total += _val;
                }
                EnergyPast7Days = Math.Round(_total, 2);
                EnergyPast7DaysCost = Math.Round(_total * _cost, 2);
            }






            // The previous period runs from 60 to 30 days back, both ends inclusive, so it holds
            // up to 31 days and shares the day 30 days back with the 31-day window above.
            TimeSpan _span5 = new TimeSpan(60, 0, 0, 0);
            DateTime _date5 = _now.Subtract(_span5);
            TimeSpan _span6 = new TimeSpan(30, 0, 0, 0);
            DateTime _date6 = _now.Subtract(_span6);
            string _late = String.Format("{0:yyyy-MM-dd}", _date5);
            string _early = String.Format("{0:yyyy-MM-dd}", _date6);



            string _sql3 = string.Empty;
            _sql3 += " SELECT date(date) as date, sum(ch1kwh) as ch1kwh, sum(" + _channelName + ") as " + _channelName;
            _sql3 += " FROM monitordata_hourly";
            _sql3 += " WHERE deviceaddress = " + _deviceAddress;
            _sql3 += " AND date(date) >= date('" + _late + "')";
            _sql3 += " AND date(date) <= date('" + _early + "')";
            _sql3 += " GROUP BY date( date)";


            DataTable _prev30Days = _helper.ConvertColumnToDateTime(_helper.GetDataTable(_sql3), "date");
            if (_prev30Days.Rows.Count > 0)
            {
                string _keyWord = "SUM(" + _channelName + ")";
                double _totalPrev30 = Convert.ToDouble(_prev30Days.Compute(_keyWord, ""));
                EnergyPrevious30 = Math.Round(_totalPrev30, 2);
                EnergyPrevious30Cost = Math.Round(_totalPrev30 * _cost, 2);
            }


            


            // Calculate meter's average daily kwh usage
            AverageDailyEnergy = Math.Round(_avg, 2);
            AverageDailyEnergyCost = Math.Round(_avg * _cost, 2);
            // Channel average over the primary device's average daily ch1kwh; 3 kWh against 25 kWh
            // gives 12.
            PercentOfTotalHouseConsumption = Math.Round((_avg / _avgPrimary) * 100, 2);


            // Each query has closed the connection already; this closes it on the full path too.
            _helper.CloseConnection();
        }
    }
}
