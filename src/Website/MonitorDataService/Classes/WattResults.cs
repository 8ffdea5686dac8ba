/*
 * Builds the watt chart for the given chart infos and, for the primary device of the first info's
 * application, reads the newest minute reading into display strings. The chart URL is set even
 * when no reading exists.
 */
using System;
using System.Data;
using System.Web.UI.DataVisualization.Charting;

namespace Website.MonitorDataService.Classes
{
    public class WattResults
    {
        public string ChartURL;
        private ChartInfo[] chartInfos;

        public string Watts;
        public string Ch1Amps;
        public string Ch2Amps;
        public string Voltage;
        public DateTime LastRecordDate;


        public WattResults() { }
        public WattResults(DataSet ds, ChartInfo[] chartinfos, int chartWidth, int chartHeight, DateTime dateTime, SeriesChartType chartType)
        {
            chartInfos = chartinfos;

            WattChartBuilder builder = new WattChartBuilder(ds, chartWidth, chartHeight, chartInfos, dateTime, chartType);

            WattChartResult result = builder.GetChart();
            Helpers helpers = new Helpers();

            string channel;
            // Only chartinfos[0] picks the application, so the array must hold at least one entry.
            DataRow drPrimaryDevice = helpers.GetPrimaryDeviceInfo(chartinfos[0].ApplicationID, out channel);
            // The address goes through Int64, so a non-numeric value throws before any query is
            // built.
            string deviceAddress = Convert.ToInt64(drPrimaryDevice["deviceaddress"]).ToString();

            // Newest row by id. Until the device has a row, the latest reading stays empty.
            string sql = "SELECT * FROM monitordata_minute WHERE deviceaddress =" + deviceAddress + " ORDER BY id DESC Limit 1";
            DataTable dt = helpers.GetDataTable(sql);

            // Watts are truncated to an integer before formatting.
            if (dt.Rows.Count > 0)
            {
                // With no row, the four strings stay null and LastRecordDate keeps
                // DateTime.MinValue.
                Watts = Convert.ToInt32(dt.Rows[0]["ch1watt"]).ToString("##0.##");
                Voltage = dt.Rows[0]["volt"].ToString();
                LastRecordDate = Convert.ToDateTime(dt.Rows[0]["date"].ToString());
                Ch1Amps = dt.Rows[0]["ch1amps"].ToString();
                Ch2Amps = dt.Rows[0]["ch2amps"].ToString();
            }
             
            ChartURL = result.ChartURL;
        }
    }
}
