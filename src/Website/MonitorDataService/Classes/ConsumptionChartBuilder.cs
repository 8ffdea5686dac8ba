/*
 * Renders a chart image comparing cumulative actual consumption with a straight-line cumulative
 * target, over either one calendar month or 30 days from a given date. Each constructor stores its
 * inputs and at once calls one build method, so ChartUrl, EstimatedData and ActualData are filled
 * when construction ends. A build first lays out the target table day by day, then clones it for
 * the actuals and sums matching kwh rows from every table in the supplied DataSet. It binds both
 * tables as series, saves the chart to a memory stream and hands the bytes to MonitorDataRetriever
 * for a URL.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Web.UI.DataVisualization.Charting;

namespace Website.MonitorDataService.Classes
{
    public class ConsumptionChartBuilder
    {
        /// <summary>
        /// One Chart per builder; the build method disposes it after saving, so each instance
        /// renders once.
        /// </summary>
        Chart chart = new Chart();
        /// <summary>
        /// Every table needs days and kwh columns, and days is matched as text against the
        /// generated day strings.
        /// </summary>
        DataSet dataSet;
        int width;
        int height;
        /// <summary>
        /// Target rows hold day text and a running kwh total; the same table is exposed as
        /// EstimatedData.
        /// </summary>
        DataTable estimateTable;
        public string ChartUrl;
        public DataTable EstimatedData;
        /// <summary>
        /// Same columns and key as EstimatedData, holding running actual totals.
        /// </summary>
        public DataTable ActualData;
        int year;
        int month;
        double estimatedKwh;        

        /// <summary>
        /// Initialize the Chart builder with single or multiple datasets
        /// </summary>
        public ConsumptionChartBuilder(DataSet ds, double estimatedKWH, int chartWidth, int chartHeight, int mon, int yr)
        {
            // BuildChart reads year and month, so both are assigned before the call at the end.
            dataSet = ds;
            width = chartWidth;
            height = chartHeight;
            chart.Width = width;
            chart.Height = height;            
            year = yr;
            month = mon;
            estimatedKwh = estimatedKWH;
            chart.Palette = ChartColorPalette.Bright;
            ChartUrl = BuildChart();
        }

        /// <summary>
        /// Uses a fixed 30-day span starting at selecteddate instead of a calendar month; year and
        /// month stay 0 and are not read on this path.
        /// </summary>
        public ConsumptionChartBuilder(DataSet ds, double estimatedKWH, int chartWidth, int chartHeight, string selecteddate)
        {
            dataSet = ds;
            width = chartWidth;
            height = chartHeight;
            chart.Width = width;
            chart.Height = height;
            estimatedKwh = estimatedKWH;
            chart.Palette = ChartColorPalette.Bright;

            ChartUrl = BuildChartDate(selecteddate);
           
       }

        private string BuildChartDate(string selecteddate)
        {
            estimateTable = new DataTable();           
            // Both columns are created without a data type, so they hold strings and the kwh
            // totals are stored as text.
            DataColumn kwhColumn = new DataColumn("kwh");
            DataColumn dayColumn = new DataColumn("days");
            estimateTable.Columns.Add(kwhColumn);
            estimateTable.Columns.Add(dayColumn);

            DataRow dr;
            int _daysInMonth = 30;
            // Even daily share of the target, accumulated so the last row equals estimatedKwh: a
            // 300 kWh target gives 10, 20 and so on up to 300.
            double _val = estimatedKwh / _daysInMonth;
            double _accum = 0;
            // Parsed with the current culture; day i is selecteddate plus i - 1 days, so the first
            // row is the selected date itself.
            DateTime date = DateTime.Parse(selecteddate);
            for (int i = 1; i < _daysInMonth + 1; i++)
            {
                _accum += _val;
                dr = estimateTable.NewRow();
                string tempDate = date.AddDays(i - 1).ToString("yyyy-MM-dd");
                dr["days"] = tempDate;
                dr["kwh"] = _accum;
                estimateTable.Rows.Add(dr);
            }



            // Days are unique by construction, so the key never rejects a row; Clone below carries
            // the key over.
            estimateTable.PrimaryKey = new DataColumn[] { dayColumn };
            EstimatedData = estimateTable;
            // Clone copies the columns and primary key but no rows.
            DataTable ac = estimateTable.Clone();
            // Declared outside the loop so it keeps growing. Each row holds the total to date, and
            // a day with no data repeats the previous total, keeping the red area comparable to
            // the cumulative target.
            double _sum = 0;
            foreach (DataRow _estDr in estimateTable.Rows)
            {
                // Round-trips the stored text through DateTime to get the yyyy-MM-dd form used in
                // the filter.
                DateTime _date = Convert.ToDateTime(_estDr["days"].ToString());
                String _day = _date.ToString("yyyy-MM-dd");
                // Adds the first row for the day from each table, so with several tables the day's
                // figure is their sum. Further rows for the same day in one table are not counted.
                foreach (DataTable tempTable in dataSet.Tables)
                {
                    DataRow[] _rows = tempTable.Select("days = '" + _day + "'");
                    if (_rows.Length > 0)
                    {
                        _sum += Convert.ToDouble(_rows[0]["kwh"]);
                    }
                }
                DataRow newRow = ac.NewRow();
                newRow["kwh"] = _sum;
                newRow["days"] = _estDr["days"];
                ac.Rows.Add(newRow);
            }
            ActualData = ac;

            Series seriesActual = new Series("Actual Consumption");
            // Both series bind the days text as X and kwh as Y.
            seriesActual.Points.DataBind(ac.Rows, "days", "kwh", null);
            seriesActual.ChartType = SeriesChartType.Area;
            seriesActual.XValueType = ChartValueType.Date;
            seriesActual.Color = Color.Red;
            seriesActual.BorderWidth = 2;

            Series seriesEst = new Series("Consumption Target");
            seriesEst.Points.DataBind(estimateTable.Rows, "days", "kwh", null);
            seriesEst.ChartType = SeriesChartType.Line;
            seriesEst.XValueType = ChartValueType.Date;
            seriesEst.BorderWidth = 3;

            // Added before the target, so the target line is drawn over the red area.
            chart.Series.Add(seriesActual);
            chart.Series.Add(seriesEst);
            chart.ChartAreas.Add(new ChartArea());
            chart.ChartAreas[0].AxisX.LabelStyle.IntervalType = DateTimeIntervalType.Auto;
            chart.ChartAreas[0].AxisX.LabelStyle.Format = "MMM dd";
            chart.ChartAreas[0].AxisX.LabelAutoFitStyle = LabelAutoFitStyles.None;
            chart.ChartAreas[0].AxisY.MajorGrid.LineColor = Color.LightGray;
            chart.ChartAreas[0].AxisX.MajorGrid.LineColor = Color.LightGray;
            chart.ChartAreas[0].AxisX.MinorGrid.Enabled = true;
            chart.ChartAreas[0].AxisX.MinorGrid.IntervalType = DateTimeIntervalType.Auto;
            // Minor grid lines fall every 1 X unit, which on this date axis is one day.
            chart.ChartAreas[0].AxisX.MinorGrid.Interval = 1.0;
            chart.ChartAreas[0].AxisX.MinorGrid.LineColor = Color.LightGray;
            chart.ChartAreas[0].AxisX.MinorGrid.LineDashStyle = ChartDashStyle.Dash;
            chart.ChartAreas[0].AxisX.MajorTickMark.Interval = 1.0;
            chart.ChartAreas[0].AxisY.Title = "KWH";
            chart.ChartAreas[0].AxisY.TitleFont = new Font("Arial", 10, FontStyle.Bold);
            chart.ChartAreas[0].AxisX.Title = "Date";
            chart.ChartAreas[0].AxisX.TitleFont = new Font("Arial", 10, FontStyle.Bold);
            chart.Legends.Add("Default");
            chart.Legends["Default"].BorderColor = Color.Black;
            chart.Legends["Default"].BorderWidth = 1;
            chart.Legends["Default"].BorderDashStyle = ChartDashStyle.Solid;
            chart.Legends["Default"].LegendStyle = LegendStyle.Table;
            chart.Legends["Default"].ShadowOffset = 2;
            chart.Legends["Default"].Docking = Docking.Bottom;
            chart.Legends["Default"].Alignment = StringAlignment.Center;
            chart.BorderSkin.SkinStyle = BorderSkinStyle.None;

            MemoryStream ms = new MemoryStream();

            // Writes the rendered chart into the stream; the chart is disposed right after, so it
            // cannot be saved again.
            chart.SaveImage(ms);
            chart.Dispose();

            // Get the Image URL
            MonitorDataRetriever chartRetriever = new MonitorDataRetriever();
            return chartRetriever.GetImageURL(ms.ToArray());

        }

        private string BuildChart()
        {
            estimateTable = new DataTable();
            Helpers _helpers = new Helpers();
            DataColumn kwhColumn = new DataColumn("kwh");
            DataColumn dayColumn = new DataColumn("days");
            estimateTable.Columns.Add(kwhColumn);
            estimateTable.Columns.Add(dayColumn);

            DataRow dr;
            // Month length comes from the calendar: February of a leap year gives 29, and a 290
            // kWh target then gives 10 per day.
            int _daysInMonth = DateTime.DaysInMonth(year, month);
            double _val = estimatedKwh / _daysInMonth;
            double _accum = 0;
            for (int i = 1; i < _daysInMonth + 1; i++)
            {
                _accum += _val;
                dr = estimateTable.NewRow();
                // Day text joins year, month and day with hyphens through NumberToString, so
                // actual rows match only if their days values have exactly that form.
                dr["days"] = year + "-" + _helpers.NumberToString(month) + "-" + _helpers.NumberToString(i);
                dr["kwh"] = _accum;
                estimateTable.Rows.Add(dr);
            }


            
            estimateTable.PrimaryKey = new DataColumn[] { dayColumn };
            EstimatedData = estimateTable;
            DataTable ac = estimateTable.Clone();
            double _sum = 0;
            // _sum carries over between days as in BuildChartDate, giving running actual totals.
            foreach (DataRow _estDr in estimateTable.Rows)
            {
                foreach (DataTable tempTable in dataSet.Tables)
                {
                    // Compares the stored day string directly, unlike BuildChartDate, which
                    // reformats it first.
                    DataRow[] _rows = tempTable.Select("days = '" + _estDr["days"].ToString() + "'");
                    if (_rows.Length > 0)
                    {
                        _sum += Convert.ToDouble(_rows[0]["kwh"]);
                    }

                }
                DataRow newRow = ac.NewRow();
                newRow["kwh"] = _sum;
                newRow["days"] = _estDr["days"];
                ac.Rows.Add(newRow);
            }
            ActualData = ac;

            Series seriesActual = new Series("Actual Consumption");
            seriesActual.Points.DataBind(ac.Rows, "days", "kwh", null);
            seriesActual.ChartType = SeriesChartType.Area;
            seriesActual.XValueType = ChartValueType.Date;
            seriesActual.Color = Color.Red;
            seriesActual.BorderWidth = 2;

            Series seriesEst = new Series("Consumption Target");
            seriesEst.Points.DataBind(estimateTable.Rows, "days", "kwh", null);
            seriesEst.ChartType = SeriesChartType.Line;
            seriesEst.XValueType = ChartValueType.Date;
            seriesEst.BorderWidth = 3;



            chart.Series.Add(seriesActual);
            chart.Series.Add(seriesEst);
            chart.ChartAreas.Add(new ChartArea());
            chart.ChartAreas[0].AxisX.LabelStyle.IntervalType = DateTimeIntervalType.Auto;
            chart.ChartAreas[0].AxisX.LabelStyle.Format = "MMM dd";
            chart.ChartAreas[0].AxisX.LabelAutoFitStyle = LabelAutoFitStyles.None;
            chart.ChartAreas[0].AxisY.MajorGrid.LineColor = Color.LightGray;
            chart.ChartAreas[0].AxisX.MajorGrid.LineColor = Color.LightGray;
            chart.ChartAreas[0].AxisX.MinorGrid.Enabled = true;
            chart.ChartAreas[0].AxisX.MinorGrid.IntervalType = DateTimeIntervalType.Auto;
            chart.ChartAreas[0].AxisX.MinorGrid.Interval = 1.0;
            chart.ChartAreas[0].AxisX.MinorGrid.LineColor = Color.LightGray;
            chart.ChartAreas[0].AxisX.MinorGrid.LineDashStyle = ChartDashStyle.Dash;
            chart.ChartAreas[0].AxisX.MajorTickMark.Interval = 1.0;
            chart.ChartAreas[0].AxisY.Title = "KWH";
            chart.ChartAreas[0].AxisY.TitleFont = new Font("Arial", 10, FontStyle.Bold);
            chart.ChartAreas[0].AxisX.Title = "Date";
            chart.ChartAreas[0].AxisX.TitleFont = new Font("Arial", 10, FontStyle.Bold);
            chart.Legends.Add("Default");
            chart.Legends["Default"].BorderColor = Color.Black;
            chart.Legends["Default"].BorderWidth = 1;
            chart.Legends["Default"].BorderDashStyle = ChartDashStyle.Solid;
            chart.Legends["Default"].LegendStyle = LegendStyle.Table;
            chart.Legends["Default"].ShadowOffset = 2;
            chart.Legends["Default"].Docking = Docking.Bottom;
            chart.Legends["Default"].Alignment = StringAlignment.Center;
            chart.BorderSkin.SkinStyle = BorderSkinStyle.None;

            MemoryStream ms = new MemoryStream();

            chart.SaveImage(ms);
            // Disposing here means a second build on this instance would fail, so only the
            // constructor calls a build method.
            chart.Dispose();

            // Get the Image URL
            MonitorDataRetriever chartRetriever = new MonitorDataRetriever();
            return chartRetriever.GetImageURL(ms.ToArray());
        }
    }
}
