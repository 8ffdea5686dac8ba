// STAND-IN for the chart renderer System.Web.DataVisualization (namespace
// System.Web.UI.DataVisualization.Charting), which no package registry serves and whose Mono
// counterpart throws NotImplementedException. It holds only the members the site calls.
// SaveImage draws each series' bound points as a line, columns or an area in its colour on a
// white PNG of the chart's size; axis, grid, legend and border settings are kept but not drawn.
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace System.Web.UI.DataVisualization.Charting
{
    public enum SeriesChartType { Line, FastLine, Column, StackedColumn, Area }
    public enum ChartValueType { Auto, Date, DateTime, Time }
    public enum DateTimeIntervalType { Auto, Minutes }
    public enum LabelAutoFitStyles { None }
    public enum ChartDashStyle { Solid, Dash }
    public enum LegendStyle { Table }
    public enum Docking { Bottom }
    public enum BorderSkinStyle { None }
    public enum ChartColorPalette { None, Bright }

    public class Chart : IDisposable
    {
        private static readonly Color[] brightColors = { Color.Green, Color.Blue, Color.Purple, Color.Lime, Color.Fuchsia, Color.Teal, Color.Orange, Color.Gray, Color.Aqua, Color.Navy };

        /// <summary>
        /// Width and Height are whole pixels here, while the library's web Chart takes Unit values
        /// for them.
        /// </summary>
        public int Width { get; set; } = 300;
        public int Height { get; set; } = 300;
        public ChartColorPalette Palette { get; set; }
        public List<Series> Series { get; } = new List<Series>();
        public List<ChartArea> ChartAreas { get; } = new List<ChartArea>();
        public LegendCollection Legends { get; } = new LegendCollection();
        public BorderSkin BorderSkin { get; } = new BorderSkin();

        /// <summary>
        /// Gives each series without a colour the next palette colour, and each point without one
        /// its series' colour.
        /// </summary>
        public void ApplyPaletteColors()
        {
            for (int i = 0; i < Series.Count; i++)
            {
                Series series = Series[i];
                // With Palette left at its default, None here, every series without a colour gets
                // black; the library's Chart defaults to BrightPastel and colours series from that
                // palette.
                if (series.Color.IsEmpty)
                    series.Color = Palette == ChartColorPalette.None ? Color.Black : brightColors[i % brightColors.Length];
                foreach (DataPoint point in series.Points)
                    if (point.Color.IsEmpty)
                        point.Color = series.Color;
            }
        }

        /// <summary>SaveImage releases what it draws with, so nothing is left to release here.</summary>
        public void Dispose()
        {
        }

        public void SaveImage(Stream imageStream)
        {
            ApplyPaletteColors();
            Rectangle plot = new Rectangle(40, 10, Math.Max(Width - 50, 1), Math.Max(Height - 40, 1));

            // x by value when every point has one (dates, numbers), else by position.
            bool byValue = Series.TrueForAll(series => series.Points.TrueForAll(point => !double.IsNaN(point.XValue)));
            SortedSet<double> xs = new SortedSet<double>();
            foreach (Series series in Series)
                for (int i = 0; i < series.Points.Count; i++)
                    xs.Add(byValue ? series.Points[i].XValue : i);

            // Bottom and top of every point, columns of stacked series resting on those before.
            Dictionary<double, double> stackTops = new Dictionary<double, double>();
            List<double[][]> spans = new List<double[][]>();
            double minY = 0, maxY = 0;
            foreach (Series series in Series)
            {
                double[][] seriesSpans = new double[series.Points.Count][];
                for (int i = 0; i < series.Points.Count; i++)
                {
                    DataPoint point = series.Points[i];
                    double x = byValue ? point.XValue : i;
                    double bottom = 0;
                    if (series.ChartType == SeriesChartType.StackedColumn)
                        stackTops.TryGetValue(x, out bottom);
                    double top = bottom + (point.IsEmpty ? 0 : point.YValues[0]);
                    if (series.ChartType == SeriesChartType.StackedColumn)
                        stackTops[x] = top;
                    seriesSpans[i] = new double[] { x, bottom, top };
                    minY = Math.Min(minY, Math.Min(bottom, top));
                    maxY = Math.Max(maxY, Math.Max(bottom, top));
                }
                spans.Add(seriesSpans);
            }
            if (maxY == minY)
                maxY = minY + 1;

            double minX = xs.Count > 0 ? xs.Min : 0;
            double maxX = xs.Count > 0 ? xs.Max : 0;
            float slot = plot.Width / (float)Math.Max(xs.Count, 1);
            Func<double, float> pixelX = x => plot.Left + slot / 2 + (maxX == minX ? 0 : (float)((x - minX) / (maxX - minX)) * (plot.Width - slot));
            Func<double, float> pixelY = y => plot.Bottom - (float)((y - minY) / (maxY - minY)) * plot.Height;

            int columnSeries = Series.FindAll(s => s.ChartType == SeriesChartType.Column).Count;
            int columnIndex = 0;

            using (Bitmap bitmap = new Bitmap(Math.Max(Width, 1), Math.Max(Height, 1)))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.White);
                    graphics.DrawRectangle(Pens.Black, plot);
                    for (int s = 0; s < Series.Count; s++)
                    {
                        Series series = Series[s];
                        List<PointF> line = new List<PointF>();
                        for (int i = 0; i < series.Points.Count; i++)
                        {
                            DataPoint point = series.Points[i];
                            double[] span = spans[s][i];
                            if (point.IsEmpty)
                                continue;
                            if (series.ChartType == SeriesChartType.Column || series.ChartType == SeriesChartType.StackedColumn)
                            {
                                float width = series.ChartType == SeriesChartType.Column ? slot * 0.8f / columnSeries : slot * 0.8f;
                                float left = pixelX(span[0]) - slot * 0.4f + (series.ChartType == SeriesChartType.Column ? columnIndex * width : 0);
                                float top = Math.Min(pixelY(span[1]), pixelY(span[2]));
                                using (Brush brush = new SolidBrush(point.Color))
                                    graphics.FillRectangle(brush, left, top, Math.Max(width, 1), Math.Max(Math.Abs(pixelY(span[2]) - pixelY(span[1])), 1));
                            }
                            else
                            {
                                line.Add(new PointF(pixelX(span[0]), pixelY(span[2])));
                            }
                        }
                        if (series.ChartType == SeriesChartType.Column)
                            columnIndex++;
                        if (line.Count == 0)
                            continue;
                        if (series.ChartType == SeriesChartType.Area)
                        {
                            line.Insert(0, new PointF(line[0].X, pixelY(0)));
                            line.Add(new PointF(line[line.Count - 1].X, pixelY(0)));
                            using (Brush brush = new SolidBrush(series.Color))
                                graphics.FillPolygon(brush, line.ToArray());
                        }
                        else if (line.Count > 1)
                        {
                            using (Pen pen = new Pen(series.Color, Math.Max(series.BorderWidth, 1)))
                                graphics.DrawLines(pen, line.ToArray());
                        }
                        else
                        {
                            using (Brush brush = new SolidBrush(series.Color))
                                graphics.FillRectangle(brush, line[0].X - 1, line[0].Y - 1, 3, 3);
                        }
                    }
                }
                bitmap.Save(imageStream, ImageFormat.Png);
            }
        }
    }

    public class Series
    {
        public Series() { }
        public Series(string name) { Name = name; }

        public string Name { get; set; }
        public string LegendText { get; set; }
        public DataPointCollection Points { get; } = new DataPointCollection();
        public SeriesChartType ChartType { get; set; } = SeriesChartType.Column;
        public ChartValueType XValueType { get; set; }
        public Color Color { get; set; }
        public int BorderWidth { get; set; } = 1;
    }

    public class DataPoint
    {
        /// <summary>NaN when the bound x value is neither a date nor a number.</summary>
        public double XValue { get; set; }
        public double[] YValues { get; set; }
        public bool IsEmpty { get; set; }
        public Color Color { get; set; }
    }

    public class DataPointCollection : List<DataPoint>
    {
        /// <summary>
        /// One point per DataRow of the source: x from xField, y from yFields; a null y makes an
        /// empty point. otherFields sets nothing here.
        /// </summary>
        public void DataBind(IEnumerable dataSource, string xField, string yFields, string otherFields)
        {
            // Every item must be a DataRow, as from DataTable.Rows; the library also binds data
            // readers, views and other enumerables.
            foreach (DataRow row in dataSource)
            {
                object x = row[xField];
                // The whole yFields string is read as one column name, where the library splits it
                // at commas into several y values per point.
                object y = row[yFields];
                DataPoint point = new DataPoint();
                if (x is DateTime)
                    point.XValue = ((DateTime)x).ToOADate();
                else if (x is IConvertible && !(x is string) && !(x is DBNull))
                    point.XValue = Convert.ToDouble(x);
                else
                    point.XValue = double.NaN;
                point.IsEmpty = y == null || y is DBNull;
                point.YValues = new double[] { point.IsEmpty ? 0 : Convert.ToDouble(y) };
                Add(point);
            }
        }
    }

    public class ChartArea
    {
        public Axis AxisX { get; } = new Axis();
        public Axis AxisY { get; } = new Axis();
        public Area3DStyle Area3DStyle { get; } = new Area3DStyle();
    }

    public class Area3DStyle
    {
        public bool Enable3D { get; set; }
    }

    public class Axis
    {
        public LabelStyle LabelStyle { get; } = new LabelStyle();
        public LabelAutoFitStyles LabelAutoFitStyle { get; set; }
        public int LabelAutoFitMaxFontSize { get; set; }
        public Grid MajorGrid { get; } = new Grid();
        public Grid MinorGrid { get; } = new Grid();
        public TickMark MajorTickMark { get; } = new TickMark();
        public string Title { get; set; }
        public Font TitleFont { get; set; }
        public DateTimeIntervalType IntervalType { get; set; }
    }

    public class LabelStyle
    {
        public string Format { get; set; }
        public DateTimeIntervalType IntervalType { get; set; }
        public Font Font { get; set; }
    }

    public class Grid
    {
        public bool Enabled { get; set; } = true;
        public Color LineColor { get; set; }
        public ChartDashStyle LineDashStyle { get; set; }
        public double Interval { get; set; }
        public DateTimeIntervalType IntervalType { get; set; }
    }

    public class TickMark : Grid { }

    public class Legend
    {
        public string Name { get; set; }
        public Color BorderColor { get; set; }
        public int BorderWidth { get; set; }
        public ChartDashStyle BorderDashStyle { get; set; }
        public LegendStyle LegendStyle { get; set; }
        public int ShadowOffset { get; set; }
        public Docking Docking { get; set; }
        public StringAlignment Alignment { get; set; }
    }

    public class LegendCollection : List<Legend>
    {
        /// <summary>
        /// A name already in use is accepted here, where the library throws.
        /// </summary>
        public Legend Add(string name)
        {
            Legend legend = new Legend { Name = name };
            Add(legend);
            return legend;
        }

        public Legend this[string name]
        {
            // An unknown name gives null here, where the library throws.
            get { return Find(legend => legend.Name == name); }
        }
    }

    public class BorderSkin
    {
        public BorderSkinStyle SkinStyle { get; set; }
    }
}
