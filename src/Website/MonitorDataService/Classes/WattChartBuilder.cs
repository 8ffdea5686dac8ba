/*
 * Renders watt readings as a chart image and returns the image's URL. GetChart adds one series per
 * requested channel for every table named after a ChartInfo device address, labels each series
 * with the alias from the first ChartInfo's application and styles the X axis for minute-level
 * time labels. It then saves the chart to a memory stream and passes the bytes to
 * MonitorDataRetriever.GetImageURL. The series type comes from the caller, and the date passed in
 * appears only in the X axis title.
 */
using System.Data;
using System.Web.UI.DataVisualization.Charting;
using System;

namespace Website.MonitorDataService.Classes
{
    public class WattChartBuilder
    {
        private Chart chart = new Chart();
        private DataSet dataSet;
        private int width;
        private int height;
        private ChartInfo[] chartInfos;
        private DateTime dateTime;
        private SeriesChartType chartDisplayType;


        public WattChartBuilder(DataSet ds, int chartWidth, int chartHeight, ChartInfo[] chartinfos, DateTime datetime, SeriesChartType chartType)
        {
            dataSet = ds;
            width = chartWidth;
            height = chartHeight;
            chartInfos = chartinfos;
            dateTime = datetime;
            chartDisplayType = chartType;
            chart.Palette = ChartColorPalette.Bright;
        }

        public WattChartResult GetChart()
        {
            //SETUP CHART CONFIG

            chart.Width = width;
            chart.Height = height;


            // GET SERIES
            MonitorDataRetriever helper = new MonitorDataRetriever();
            // Only the first ChartInfo's application supplies aliases, so chartInfos must not be
            // empty.
            DataTable dtApplicationInfo = helper.GetApplicationInfoDataTable(chartInfos[0].ApplicationID);

            foreach (DataTable chartDT in dataSet.Tables)
            {
                foreach (var chartInfo in chartInfos)
                {
                    if (chartDT.TableName == chartInfo.DeviceAddress)
                    {
                        // resultAlias[0] needs at least one application info row for this device
                        // address.
                        DataRow[] resultAlias = dtApplicationInfo.Select("deviceaddress = " + chartInfo.DeviceAddress);
                        foreach (string channel in chartInfo.Channels)
                        {
                            // "ch1watt" gives "ch1alias", the column holding that channel's
                            // display name.
                            string codeAlias = channel.Replace("watt", "alias");

                            var series = new Series();
                            series.LegendText = resultAlias[0][codeAlias].ToString();

                            // X values come from the date column and Y values from the channel
                            // column, with no extra point properties bound.
                            series.Points.DataBind(chartDT.Rows, "date", channel, "");
                                series.ChartType = chartDisplayType;

                            // DateTime keeps full timestamps on the X axis, matching the
                            // minute-based intervals set below.
                            series.XValueType = ChartValueType.DateTime;
                            chart.Series.Add(series);
                          
                        }

                    }

                }

            }

            #region STYLE
            // STYLE
            chart.ChartAreas.Add(new ChartArea());
            // The interval type is minutes, but no interval count is set, so the chart still
            // chooses how many minutes lie between labels. "T" prints each label in the current
            // culture's long time pattern.
            chart.ChartAreas[0].AxisX.LabelStyle.IntervalType = DateTimeIntervalType.Minutes;
            chart.ChartAreas[0].AxisX.LabelStyle.Format = "T";
            // With auto-fit off, the chart does not shrink, stagger or wrap the labels, so the
            // 8-point font set below stays as it is.
            chart.ChartAreas[0].AxisX.LabelAutoFitStyle = LabelAutoFitStyles.None;
            chart.ChartAreas[0].AxisY.MajorGrid.LineColor = System.Drawing.Color.LightGray;
            chart.ChartAreas[0].AxisX.MajorGrid.LineColor = System.Drawing.Color.LightGray;

            chart.ChartAreas[0].AxisX.MinorGrid.Enabled = false;
            chart.ChartAreas[0].AxisX.IntervalType = DateTimeIntervalType.Minutes;
            chart.ChartAreas[0].AxisX.MinorGrid.LineColor = System.Drawing.Color.LightGray;
            chart.ChartAreas[0].AxisX.MinorGrid.LineDashStyle = ChartDashStyle.Dash;


            chart.ChartAreas[0].AxisY.Title = "Watt";
            chart.ChartAreas[0].AxisY.TitleFont = new System.Drawing.Font("Arial", 10, System.Drawing.FontStyle.Bold);
            // Only the date part of dateTime is shown, in the current culture's short date
            // pattern.
            chart.ChartAreas[0].AxisX.Title = "Date (" + dateTime.ToShortDateString() + ")";
            chart.ChartAreas[0].AxisX.TitleFont = new System.Drawing.Font("Arial", 10, System.Drawing.FontStyle.Bold);
            chart.ChartAreas[0].AxisX.LabelStyle.Font = new System.Drawing.Font("Arial", 8F);


            chart.Legends.Add("Default");
            chart.Legends["Default"].BorderColor = System.Drawing.Color.Black;
            chart.Legends["Default"].BorderWidth = 1;
            chart.Legends["Default"].BorderDashStyle = ChartDashStyle.Solid;
            chart.Legends["Default"].LegendStyle = LegendStyle.Table;
            chart.Legends["Default"].ShadowOffset = 2;
            chart.Legends["Default"].Docking = Docking.Bottom;
            chart.Legends["Default"].Alignment = System.Drawing.StringAlignment.Center;

            chart.BorderSkin.SkinStyle = BorderSkinStyle.None;
            #endregion
            using (System.IO.MemoryStream outputStream = new System.IO.MemoryStream())
            {
                chart.SaveImage(outputStream);
                string chartURL = helper.GetImageURL(outputStream.ToArray());


                WattChartResult r = new WattChartResult();
                r.ChartURL = chartURL;

                return r;
            }

        }
    }

    public class WattChartResult
    {
        public string ChartURL;
        public string LegendURL;
    }
}
