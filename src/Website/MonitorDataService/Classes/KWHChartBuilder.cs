/*
 * Renders kWh readings as a column chart image and returns the image's URL. The constructor stores
 * the data and options. GetChart adds one series per requested channel for every table whose name
 * equals a ChartInfo device address, labels each series with its alias and styles the axes and
 * legend. It then saves the chart to a memory stream and passes the bytes to
 * MonitorDataRetriever.GetImageURL. Series, chart area and legend are added to the instance's
 * chart on every call, so calling GetChart again adds them a second time.
 */
using System.Data;
using System.Web.UI.DataVisualization.Charting;

namespace Website.MonitorDataService.Classes
{
    public class KWHChartBuilder
    {
        private Chart chart = new Chart();
        private DataSet dataSet;
        private int width;
        private int height;
        private ChartInfo[] chartInfos;
        private string dateFormat;
        private bool isStacked;

        public KWHChartBuilder(DataSet ds, int chartWidth, int chartHeight, ChartInfo[] chartinfos, string dateFormatString, bool isstacked)
        {
            dataSet = ds;
            width = chartWidth;
            height = chartHeight;
            chartInfos = chartinfos;
            dateFormat = dateFormatString;
            isStacked = isstacked;
            chart.Palette = ChartColorPalette.Bright;
        }

        public KWHChartResult GetChart()
        {
            //SETUP CHART CONFIG

            chart.Width = width;
            chart.Height = height;

            // GET SERIES
            MonitorDataRetriever helper = new MonitorDataRetriever();
            // Aliases come only from the first ChartInfo's application, so chartInfos must not be
            // empty, and other entries are still looked up in that table.
            DataTable dtApplicationInfo = helper.GetApplicationInfoDataTable(chartInfos[0].ApplicationID);

            foreach (DataTable chartDT in dataSet.Tables)
            {
                foreach (ChartInfo chartInfo in chartInfos)
                {
                    if (chartDT.TableName == chartInfo.DeviceAddress)
                    {
                        // The device address goes into the filter as text, and resultAlias[0]
                        // needs at least one info row for that device.
                        DataRow[] resultAlias = dtApplicationInfo.Select("deviceaddress = " + chartInfo.DeviceAddress);
                        foreach (string channel in chartInfo.Channels)
                        {
                            // The alias column is derived from the channel name: "ch1kwh" gives
                            // "ch1alias".
                            string codeAlias = channel.Replace("kwh", "alias");

                            Series series = new Series();
                            series.LegendText = resultAlias[0][codeAlias].ToString();

                            // X values come from the date column and Y values from the channel
                            // column.
                            series.Points.DataBind(chartDT.Rows, "date", channel, "LegendText= "+channel);
                            // Stacked charts also switch the chart area to 3D below.
                            if (isStacked)
                                series.ChartType = SeriesChartType.StackedColumn;
                            else
                                series.ChartType = SeriesChartType.Column;

                            series.XValueType = ChartValueType.Time;
                            chart.Series.Add(series);
                        }

                    }

                }

            }

            #region STYLE

            chart.ChartAreas.Add(new ChartArea());
            chart.ChartAreas[0].AxisX.LabelStyle.Format = dateFormat;
            chart.ChartAreas[0].AxisY.MajorGrid.LineColor = System.Drawing.Color.LightGray;
            chart.ChartAreas[0].AxisX.MajorGrid.LineColor = System.Drawing.Color.LightGray;
            chart.ChartAreas[0].AxisX.LabelAutoFitMaxFontSize = 8;

            chart.ChartAreas[0].AxisY.Title = "KWH";
            chart.ChartAreas[0].AxisY.TitleFont = new System.Drawing.Font("Arial", 10, System.Drawing.FontStyle.Bold);
            chart.ChartAreas[0].AxisX.Title = "Date/Time ";
            chart.ChartAreas[0].AxisX.TitleFont = new System.Drawing.Font("Arial", 10, System.Drawing.FontStyle.Bold);

            chart.ChartAreas[0].AxisX.LabelStyle.Format = dateFormat;

            // Must run after all series are added, since only points present now are recoloured.
            setChartTransparency(chart, 220);
            if (isStacked)
                chart.ChartAreas[0].Area3DStyle.Enable3D = true;

            chart.Legends.Add("Default");
            chart.Legends["Default"].BorderColor = System.Drawing.Color.Black;
            chart.Legends["Default"].BorderWidth = 1;
            chart.Legends["Default"].BorderDashStyle = ChartDashStyle.Solid;
            chart.Legends["Default"].LegendStyle = LegendStyle.Table;
            chart.Legends["Default"].ShadowOffset = 0;
            chart.Legends["Default"].Docking = Docking.Bottom;
            chart.Legends["Default"].Alignment = System.Drawing.StringAlignment.Center;

            chart.BorderSkin.SkinStyle = BorderSkinStyle.None;
            #endregion


            // The image bytes are read from the stream before the using block disposes it.
            using (System.IO.MemoryStream outputStream = new System.IO.MemoryStream())
            {
                chart.SaveImage(outputStream);
                string chartURL = helper.GetImageURL(outputStream.ToArray());


                KWHChartResult r = new KWHChartResult();
                r.ChartURL = chartURL;
              
                return r;
            }

        }

        /// <summary>
        /// ApplyPaletteColors turns the Bright palette into explicit series colours first; without
        /// it the point colours are still empty when FromArgb copies them. Each point then keeps
        /// its hue with an alpha of 220 out of 255.
        /// </summary>
        private void setChartTransparency(Chart c, byte alpha)
        {

            c.ApplyPaletteColors();
            foreach (Series s in chart.Series)
            {

                foreach (DataPoint d in s.Points)
                {

                    d.Color = System.Drawing.Color.FromArgb(alpha, d.Color);

                }

            }
        }
    }

    public class KWHChartResult
    {
        public string ChartURL;
    }
}
