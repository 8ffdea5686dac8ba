using System;
using System.Web;
using Website.MonitorDataService;
using Website.MonitorDataService.Classes;
using Xunit;

namespace Website.Tests
{
    /// <summary>The service's jobs, each on a small database the test writes.</summary>
    public class ServiceTests : IDisposable
    {
        private readonly TestDatabase db = new TestDatabase();
        private readonly MonitorDataReteiever service = new MonitorDataReteiever();

        public ServiceTests()
        {
            db.Application("HOME", "11", 0.2, 300);
            db.Device("HOME", 1, true, "Main ");
            db.Device("HOME", 2, false, "Shed ");
        }

        public void Dispose()
        {
            db.Dispose();
        }

        private static ChartInfo[] Chart(int address, params string[] channels)
        {
            return new[] { new ChartInfo { ApplicationID = "HOME", DeviceAddress = address.ToString(), Channels = channels } };
        }

        /// <summary>The bytes the session holds for a chart URL's ID are a PNG.</summary>
        private static void AssertPngChart(string url)
        {
            Assert.StartsWith("http://localhost/MonitorDataService/chart.ashx?ID=", url);
            byte[] bytes = (byte[])HttpContext.Current.Session[url.Substring(url.IndexOf("ID=") + 3)];
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, new[] { bytes[0], bytes[1], bytes[2], bytes[3] });
        }

        [Fact]
        public void GetWattHour_answers_the_latest_reading_and_a_chart()
        {
            DateTime start = new DateTime(2026, 3, 4, 10, 0, 0);
            db.Minute(1, start.AddMinutes(10), 500, 1.0);
            db.Minute(1, start.AddMinutes(20), 750, 1.2);

            WattResults results = service.GetWattHour("2026-03-04", "10:00:00", 400, 300, Chart(1, "ch1watt", "aux1watt"));

            Assert.Equal("750", results.Watts);
            Assert.Equal("120", results.Voltage);
            Assert.Equal(start.AddMinutes(20), results.LastRecordDate);
            AssertPngChart(results.ChartURL);
        }
    }
}
