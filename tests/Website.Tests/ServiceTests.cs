/*
 * Calls each web method of the monitor data service through ServiceClient against the running
 * site. It checks the figures each method answers and the chart image it leaves behind. Every test
 * gets its own TestDatabase, and the constructor points the shared site at it, so the readings
 * written with db.Minute and db.Hour are all the service sees. The expected figures take each
 * channel's value as the given one times its place in the channel list: ch1 once, ch2 twice, aux1
 * three times, up to aux5 seven times. They also take a cost of 0.2 and CO2 of 0.45 per kWh.
 * Charts are read back with service.Chart; the handler test shows that a client outside that
 * session gets 404.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Web;
using System.Web.SessionState;
using Website.MonitorDataService;
using Website.MonitorDataService.Classes;
using Xunit;

namespace Website.Tests
{
    /// <summary>The service's web methods on the running site, each on a small database the test writes.</summary>
    [Collection("site")]
    public class ServiceTests : IDisposable
    {
        private readonly TestSite site;
        private readonly TestDatabase db = new TestDatabase();
        private readonly ServiceClient service;

        /// <summary>
        /// xUnit makes a new instance for every test, so each test writes into a fresh database and
        /// the shared site is pointed at it.
        /// </summary>
        public ServiceTests(TestSite site)
        {
            this.site = site;
            site.Configure(db.DatabasePath);
            service = new ServiceClient(site);
        }

        public void Dispose()
        {
            db.Dispose();
        }

        /// <summary>
        /// Builds the one-chart request every test sends: application HOME, the device address as
        /// text, and the channel columns to plot.
        /// </summary>
        private static ChartInfo[] Chart(int address, params string[] channels)
        {
            return new[] { new ChartInfo { ApplicationID = "HOME", DeviceAddress = address.ToString(), Channels = channels } };
        }

        /// <summary>chart.ashx answers a PNG for the chart URL in the caller's session.</summary>
        private byte[] AssertPngChart(string url)
        {
            // Checks first that the URL points at chart.ashx with an ID, then that the bytes begin
            // with the PNG signature.
            Assert.StartsWith(site.BaseUrl + "MonitorDataService/chart.ashx?ID=", url);
            byte[] bytes = service.Chart(url);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, new[] { bytes[0], bytes[1], bytes[2], bytes[3] });
            return bytes;
        }

        [Fact]
        public void GetWattHour_answers_the_latest_reading_and_a_chart()
        {
            // With no readings Watts is null, yet a chart is still made and served.
            WattResults none = service.GetWattHour("2026-03-04", "10:00:00", 400, 300, Chart(1, "ch1watt"));
            Assert.Null(none.Watts);
            AssertPngChart(none.ChartURL);

            DateTime start = new DateTime(2026, 3, 4, 10, 0, 0);
            // Readings ten and twenty minutes into the hour; the later one, 750 W at 120 V, is the
            // answer.
            db.Minute(1, start.AddMinutes(10), 500, 1.0);
            db.Minute(1, start.AddMinutes(20), 750, 1.2);

            WattResults results = service.GetWattHour("2026-03-04", "10:00:00", 400, 300, Chart(1, "ch1watt", "aux1watt"));

            Assert.Equal("750", results.Watts);
            Assert.Equal("120", results.Voltage);
            Assert.Equal(start.AddMinutes(20), results.LastRecordDate);
            AssertPngChart(results.ChartURL);
        }

        [Fact]
        public void GetLastWattHour_answers_the_latest_reading_after_the_hour()
        {
            DateTime start = new DateTime(2026, 3, 4, 10, 0, 0);
            // One reading half an hour before the hour and one two hours after it: the later is
            // taken although it lies past the hour's end.
            db.Minute(1, start.AddMinutes(-30), 300, 1.0);
            db.Minute(1, start.AddHours(2), 640, 1.2);

            WattResults results = service.GetLastWattHour("2026-03-04", "10:00:00", 400, 300, Chart(1, "ch1watt"));

            Assert.Equal("640", results.Watts);
            // Amps are watts over volts, 640 / 120 = 5.333…; only the first 16 characters are
            // compared, so the last digits of the double's text do not matter.
            Assert.Equal("5.33333333333333", results.Ch1Amps.Substring(0, 16));
            AssertPngChart(results.ChartURL);
        }

        /// <summary>Each chart type name, in any case, draws its own kind; an unknown name draws a line.</summary>
        [Theory]
        [InlineData("line", false, false)]
        [InlineData("Column", true, false)]
        [InlineData("AREA", true, true)]
        [InlineData("pie", false, false)]
        public void GetLastWatt_draws_the_named_chart_type(string chartType, bool underFirstPoint, bool betweenPoints)
        {
            // Two equal readings inside the two-hour window, so the value axis runs from 0 to 800
            // and both points sit at its top.
            db.Minute(1, DateTime.Now.AddMinutes(-40), 800, 1.0);
            db.Minute(1, DateTime.Now.AddMinutes(-10), 800, 1.1);

            WattResults results = service.GetLastWatt("2 hours", 450, 240, Chart(1, "ch1watt"), chartType);

            Assert.Equal("800", results.Watts);
            // With 200-pixel slots the second point sits at x 340, so x 240 lies between the two.
            // At y 150 a column 160 wide (0.8 of its slot) from x 60 covers x 140 only. The area,
            // filled from the line at y 10 down to zero at y 210, covers both. A line along y 10
            // covers neither, and "pie" gets that line.
            using (Bitmap chart = new Bitmap(new MemoryStream(AssertPngChart(results.ChartURL))))
            {
                // Plot 400 x 200 from (40, 10); two points, so the first column's middle is at x 140.
                Assert.Equal(underFirstPoint, chart.GetPixel(140, 150).ToArgb() != Color.White.ToArgb());
                Assert.Equal(betweenPoints, chart.GetPixel(240, 150).ToArgb() != Color.White.ToArgb());
            }
        }

        /// <summary>One running-total reading a minute: each minute's energy is its rise over the minute before.</summary>
        [Fact]
        public void GetHourlyKWH_sums_each_minute_of_running_totals()
        {
            DateTime start = new DateTime(2026, 3, 4, 10, 0, 0);
            // The answer counts a rise only where a reading stands a minute after another: 1.4 −
            // 1.0 = 0.4 and 2.2 − 1.4 = 0.8 give ch1 1.2, and aux1 three times that, 3.6. The
            // reading five minutes in adds nothing, since none stands a minute before it. The
            // readings before the hour and seventy minutes in fall outside.
            db.Minute(1, start.AddMinutes(-1), 100, 0.5);
            db.Minute(1, start.AddMinutes(5), 100, 1.0);
            db.Minute(1, start.AddMinutes(6), 100, 1.4);
            db.Minute(1, start.AddMinutes(7), 100, 2.2);
            db.Minute(1, start.AddMinutes(70), 100, 9.0);

            KWHResults results = service.GetHourlyKWH("2026-03-04", "10", 400, 300, Chart(1, "ch1kwh", "aux1kwh"), false);

            AssertSummary(results.DataSummery[0], "Main ch1", 1.2);
            AssertSummary(results.DataSummery[1], "Main aux1", 3.6);
            AssertPngChart(results.ChartURL);
        }

        /// <summary>kWh, cost at kwhcost1 (0.2) and CO2 at web.config's CO2CalulationValue (0.45).</summary>
        private static void AssertSummary(DataSummery summary, string channel, double kwh)
        {
            Assert.Equal(channel, summary.ChannelName);
            Assert.Equal(kwh, summary.Power, 6);
            Assert.Equal(Math.Round(kwh * 0.2, 2), summary.PowerCost, 6);
            Assert.Equal(Math.Round(kwh * 0.45, 2), summary.CO2Value, 6);
        }

        [Fact]
        public void GetDailyKWH_sums_the_hours_of_the_day()
        {
            // The first and last hours of the day count, 1.5 + 2.5 = 4, doubled for ch2 to 8; the
            // next midnight and device 2 are left out.
            db.Hour(1, new DateTime(2026, 3, 4, 0, 0, 0), 1.5);
            db.Hour(1, new DateTime(2026, 3, 4, 23, 0, 0), 2.5);
            db.Hour(1, new DateTime(2026, 3, 5, 0, 0, 0), 10);
            db.Hour(2, new DateTime(2026, 3, 4, 12, 0, 0), 10);

            KWHResults results = service.GetDailyKWH("2026-03-04", 400, 300, Chart(1, "ch2kwh"), true);

            AssertSummary(results.DataSummery[0], "Main ch2", 8.0);
            AssertPngChart(results.ChartURL);
        }

        [Fact]
        public void GetWeeklyKWH_sums_the_seven_days_from_five_days_before()
        {
            // The week runs from five days before the given day to the day after it. Only the
            // second and third readings count, 1 + 2 = 3, and the 10s one day outside each end do
            // not.
            db.Hour(1, new DateTime(2026, 3, 5, 8, 0, 0), 10);
            db.Hour(1, new DateTime(2026, 3, 6, 8, 0, 0), 1);
            db.Hour(1, new DateTime(2026, 3, 12, 8, 0, 0), 2);
            db.Hour(1, new DateTime(2026, 3, 13, 8, 0, 0), 10);

            KWHResults results = service.GetWeeklyKWH("2026-03-11", 400, 300, Chart(1, "ch1kwh"), false);

            AssertSummary(results.DataSummery[0], "Main ch1", 3.0);
            AssertPngChart(results.ChartURL);
        }

        [Fact]
        public void GetMonthlyKWH_sums_twelve_months()
        {
            // The 10s lie a day before and a day after the twelve months; the 1 and 2 on their
            // first and last days sum to 3.
            db.Hour(1, new DateTime(2025, 12, 31, 8, 0, 0), 10);
            db.Hour(1, new DateTime(2026, 1, 1, 8, 0, 0), 1);
            db.Hour(1, new DateTime(2026, 12, 31, 8, 0, 0), 2);
            db.Hour(1, new DateTime(2027, 1, 1, 8, 0, 0), 10);

            KWHResults results = service.GetMonthlyKWH("2026-01-01", 400, 300, Chart(1, "ch1kwh"), false);

            AssertSummary(results.DataSummery[0], "Main ch1", 3.0);
            AssertPngChart(results.ChartURL);
        }

        [Fact]
        public void GetYearlyKWH_sums_six_years_from_2009()
        {
            // Likewise for the six years: only the first day's 1 and the last day's 2 fall inside.
            db.Hour(1, new DateTime(2008, 12, 31, 8, 0, 0), 10);
            db.Hour(1, new DateTime(2009, 1, 1, 8, 0, 0), 1);
            db.Hour(1, new DateTime(2014, 12, 31, 8, 0, 0), 2);
            db.Hour(1, new DateTime(2015, 1, 1, 8, 0, 0), 10);

            KWHResults results = service.GetYearlyKWH(400, 300, Chart(1, "ch1kwh"), false);

            AssertSummary(results.DataSummery[0], "Main ch1", 3.0);
            AssertPngChart(results.ChartURL);
        }

        [Fact]
        public void GetDaysKWH_sums_the_days_after_the_one_counted_back()
        {
            DateTime today = DateTime.Today;
            // Today and two days back count, 1 + 2 = 3; the reading on the day counted back to,
            // three days ago, does not.
            db.Hour(1, today.AddHours(1), 1);
            db.Hour(1, today.AddDays(-2).AddHours(1), 2);
            db.Hour(1, today.AddDays(-3).AddHours(1), 10);

            KWHResults results = service.GetDaysKWH(Chart(1, "ch1kwh")[0], 400, 300, 3);

            AssertSummary(results.DataSummery[0], "Main ch1", 3.0);
            using (Bitmap chart = new Bitmap(new MemoryStream(AssertPngChart(results.ChartURL))))
            {
                // On the time axis from three days back, the day two days back stands in the left
                // third and today at the right end, with nothing between.
                Assert.Equal(Color.White.ToArgb(), chart.GetPixel(285, 200).ToArgb());
                Assert.NotEqual(Color.White.ToArgb(), chart.GetPixel(355, 200).ToArgb());
            }
        }

        [Fact]
        public void GetApplicationInfo_lists_devices_and_their_enabled_channels()
        {
            // Device 2's aux1kwh is disabled, so that device lists six channels while device 1
            // keeps all seven, in column order.
            site.Configure(db.DatabasePath, new DisabledChannel { DeviceAddress = 2, ChannelName = "aux1kwh" });

            ApplicationInfo info = service.GetApplicationInfo("HOME");

            Assert.Equal("HOME", info.ApplicationID);
            Assert.Equal(new[] { "1", "2" }, info.DeviceInfos.ConvertAll(d => d.DeviceAddress));
            Assert.Equal(TestDatabase.Channels, info.DeviceInfos[0].channels.ConvertAll(c => c.Name));
            // Index 3 is aux2, after ch1, ch2 and aux1.
            Assert.Equal("Main aux2", info.DeviceInfos[0].channels[3].Alias);
            Assert.Equal(new[] { "ch1", "ch2", "aux2", "aux3", "aux4", "aux5" }, info.DeviceInfos[1].channels.ConvertAll(c => c.Name));
        }

        [Fact]
        public void GetConsumtion_sets_each_day_of_the_month_against_the_target()
        {
            // A 600 kWh target over the month's 30 days gives 20 a day. Day one sums device 1's
            // 1.0 + 2.0 and device 2's 0.5 to 3.5, so ch1 of both devices counts. Day two has no
            // reading and shows 0, and the readings the day before and after the month are left
            // out.
            db.Hour(1, new DateTime(2026, 5, 31, 23, 0, 0), 10);
            db.Hour(1, new DateTime(2026, 6, 1, 1, 0, 0), 1.0);
            db.Hour(1, new DateTime(2026, 6, 1, 2, 0, 0), 2.0);
            db.Hour(2, new DateTime(2026, 6, 1, 3, 0, 0), 0.5);
            db.Hour(1, new DateTime(2026, 6, 3, 1, 0, 0), 4.0);
            db.Hour(1, new DateTime(2026, 7, 1, 1, 0, 0), 10);

            ConsumptionAnswer result = service.GetConsumtion("HOME", 600, 6, 2026, 400, 300);

            Assert.Equal(300, result.ConsumptionTarget);
            Assert.Equal(30, result.ConsumptionData.Count);
            AssertDay(result.ConsumptionData[0], new DateTime(2026, 6, 1), 3.5, 20);
            AssertDay(result.ConsumptionData[1], new DateTime(2026, 6, 2), 0, 20);
            AssertDay(result.ConsumptionData[2], new DateTime(2026, 6, 3), 4.0, 20);
            AssertPngChart(result.ChartUrl);
        }

        private static void AssertDay(ConsumptionResultData day, DateTime date, double actual, double target)
        {
            Assert.Equal(date, day.Date);
            Assert.Equal(actual, day.ActualKWH, 6);
            Assert.Equal(Math.Round(actual * 0.2, 2), day.ActualCost, 6);
            Assert.Equal(Math.Round(actual * 0.45, 2), day.ActualCO2, 6);
            Assert.Equal(target, day.EstimatedKWH, 6);
            Assert.Equal(Math.Round(target * 0.2, 2), day.EstimatedCost, 6);
            Assert.Equal(Math.Round(target * 0.45, 2), day.EstimatedCO2, 6);
        }

        [Fact]
        public void GetConsumtionDate_sets_30_days_against_the_monthly_target_when_none_is_given()
        {
            // A target of 0 falls back to the application's own, which works out to 10 a day, or
            // 300 over the 30 days. The window runs 30 days from the given day, so the reading 29
            // days later is the last entry. Device 2's 5.0 on day one is not counted.
            db.Hour(1, new DateTime(2026, 6, 10, 1, 0, 0), 2.0);
            db.Hour(2, new DateTime(2026, 6, 10, 1, 0, 0), 5.0);
            db.Hour(1, new DateTime(2026, 7, 9, 1, 0, 0), 3.0);

            ConsumptionAnswer result = service.GetConsumtionDate("HOME", 0, "2026-06-10", 400, 300);

            Assert.Equal(30, result.ConsumptionData.Count);
            AssertDay(result.ConsumptionData[0], new DateTime(2026, 6, 10), 2.0, 10);
            AssertDay(result.ConsumptionData[29], new DateTime(2026, 7, 9), 3.0, 10);
            AssertPngChart(result.ChartUrl);
        }

        /// <summary>
        /// totalpanelchannel read as CH1/CH2/CH1CH2 by GetTotalPanelType (GetConsumtion), and as
        /// device address and channel digit by GetPrimaryDeviceInfo (GetConsumtionDate).
        /// </summary>
        [Fact]
        public void The_total_panel_channel_picks_the_channels_summed()
        {
            db.Hour(1, new DateTime(2026, 6, 10, 1, 0, 0), 1.0);
            db.Hour(2, new DateTime(2026, 6, 10, 1, 0, 0), 2.0);

            // CH1CH2 sums ch1 and ch2 of both devices: device 1's 1.0 + 2.0 and device 2's 2.0 +
            // 4.0 make 9 on the tenth day, index 9.
            db.Execute("UPDATE applications SET totalpanelchannel = @p0", "CH1CH2");
            Assert.Equal(9.0, service.GetConsumtion("HOME", 300, 6, 2026, 400, 300).ConsumptionData[9].ActualKWH, 6);

            // "23" reads as device 2, channel 3, which is aux1: 2.0 × 3 = 6.
            db.Execute("UPDATE applications SET totalpanelchannel = @p0", "23");
            Assert.Equal(6.0, service.GetConsumtionDate("HOME", 300, "2026-06-10", 400, 300).ConsumptionData[0].ActualKWH, 6);

            // GetSummary's share of the house: aux1 of device 2 (6) against ch2 of device 1 (2).
            db.Hour(1, DateTime.Today, 1.0);
            db.Hour(2, DateTime.Today, 2.0);
            db.Execute("UPDATE applications SET totalpanelchannel = @p0", "12");
            // The share is not capped at 100: 6 against 2 gives 300.
            Assert.Equal(300, service.GetSummary("HOME", new Channel("aux1", "Shed aux1", 2)).PercentOfTotalHouseConsumption);
        }

        [Fact]
        public void GetCurrentWatt_answers_the_first_devices_latest_channel_1_watts()
        {
            // The device 2 reading is the newest, yet only device 1's latest, 450.5, is answered.
            db.Minute(1, DateTime.Now.AddMinutes(-2), 900, 1.0);
            db.Minute(1, DateTime.Now.AddMinutes(-1), 450.5, 1.1);
            db.Minute(2, DateTime.Now, 50, 1.1);

            Assert.Equal(450.5, service.GetCurrentWatt("HOME"));
        }

        [Fact]
        public void GetSummary_answers_a_channels_energy_costs_share_and_image()
        {
            DateTime today = DateTime.Today;
            db.Hour(1, today.AddHours(1), 10);
            db.Hour(1, today.AddDays(-1).AddHours(1), 10);
            // Readings of device 1 alone leave the asked channel of device 2 without energy, so
            // its average is 0.
            Assert.Equal(0, service.GetSummary("HOME", new Channel("aux1", "Shed aux1", 2)).AverageDailyEnergy);

            // Device 2's aux1 gets three times each value: 3 today, 6 yesterday, 3 ten days back
            // and 12 forty-five days back.
            db.Hour(2, today.AddHours(1), 1);
            db.Hour(2, today.AddDays(-1).AddHours(1), 2);
            db.Hour(2, today.AddDays(-10).AddHours(1), 1);
            db.Hour(2, today.AddDays(-45).AddHours(1), 4);

            ChannelSummary summary = service.GetSummary("HOME", new Channel("aux1", "Shed aux1", 2));

            Assert.Equal("aux1 of 2", summary.ChannelDescription);
            // Each cost is the energy × 0.2, as 3 → 0.6.
            Assert.Equal(new[] { 3.0, 0.6 }, new[] { summary.EnergyToday, summary.EnergyTodayCost });
            Assert.Equal(new[] { 6.0, 1.2 }, new[] { summary.EnergyYesterday, summary.EnergyYesterdayCost });
            // The seven days take today and yesterday, 3 + 6 = 9. The thirty also take the
            // ten-day-old 3, making 12, but not the 12 from forty-five days back.
            Assert.Equal(new[] { 9.0, 1.8 }, new[] { summary.EnergyPast7Days, summary.EnergyPast7DaysCost });
            Assert.Equal(new[] { 12.0, 2.4 }, new[] { summary.EnergyPrevious30, summary.EnergyPrevious30Cost });
            Assert.Equal(new[] { 4.0, 0.8 }, new[] { summary.AverageDailyEnergy, summary.AverageDailyEnergyCost });
            Assert.Equal(40, summary.PercentOfTotalHouseConsumption);
            AssertPngChart(summary.ImageURL);
        }

        [Fact]
        public void Chart_handler_serves_a_chart_to_its_own_session_only()
        {
            db.Minute(1, new DateTime(2026, 3, 4, 10, 10, 0), 500, 1.0);
            string url = service.GetWattHour("2026-03-04", "10:00:00", 400, 300, Chart(1, "ch1watt")).ChartURL;

            // The chart is served back to its own session at the asked 400 × 300. A new WebClient
            // carries no session cookie, so the handler finds nothing under the ID and answers
            // 404.
            using (Bitmap chart = new Bitmap(new MemoryStream(AssertPngChart(url))))
                Assert.Equal(new Size(400, 300), chart.Size);
            WebException refused = Assert.Throws<WebException>(() => new WebClient().DownloadData(url));
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)refused.Response).StatusCode);
        }

        /// <summary>Nothing in the site calls it yet: it runs in a request context whose session holds the database path.</summary>
        [Fact]
        public void MonitorDataTableToCSV_writes_a_row_per_channel_per_reading()
        {
            db.Minute(1, new DateTime(2026, 3, 4, 10, 0, 0), 100.12345, 1.5);
            db.Minute(1, new DateTime(2026, 3, 4, 10, 0, 15), 200, 1.6);
            db.Minute(2, new DateTime(2026, 3, 4, 10, 0, 15), 300, 1.6);
            // SessionStateUtility attaches an in-process session to the hand-made context, which
            // has none of its own.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
            SessionStateUtility.AddHttpSessionStateToContext(HttpContext.Current, new HttpSessionStateContainer("test",
                new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            HttpContext.Current.Session["DATABASE_PATH"] = db.DatabasePath;
            try
            {
                string csv = new MonitorDataTableToCSV(1, "HOME").Convert(new Helpers().GetDataTable("SELECT * FROM monitordata_minute WHERE deviceaddress = 1"));

                // Two readings of device 1 times seven channels give 14 rows plus the header. The
                // text ends with a newline, so Split yields a sixteenth, empty piece.
                string[] lines = csv.Split('\n');
                Assert.Equal(16, lines.Length);
                Assert.Equal("Channel Name,Date,Watt,KWH", lines[0]);
                // Rows go reading by reading, channel by channel, and watts show three decimals,
                // so 100.12345 becomes 100.123.
                Assert.Equal("Main ch1,2026-03-04 10:00:00,100.123,1.5", lines[1]);
                // Row 14 is aux5 of the second reading: 200 × 7 = 1400 W and 1.6 × 7 = 11.2 kWh.
                Assert.Equal("Main aux5,2026-03-04 10:00:15,1400,11.2", lines[14]);
                Assert.Equal("", lines[15]);
            }
            finally
            {
                // Cleared so that no later test runs inside this context.
                HttpContext.Current = null;
            }
        }
    }
}
