using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Services;
using System.Web.Services.Protocols;
using Website.MonitorDataService;
using Website.MonitorDataService.Classes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Website.Tests
{
    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<TestSite> { }

    /// <summary>
    /// A copy of the site root served by start.sh (fastcgi-mono-server4 behind nginx) on free
    /// local ports, as the README starts it.
    /// </summary>
    public class TestSite : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "monitor-site-" + Guid.NewGuid().ToString("N"));
        public readonly string BaseUrl;
        private readonly Process server;

        public TestSite()
        {
            Copy(TestDatabase.SiteRoot, Root);
            int port = FreePort();
            BaseUrl = "http://127.0.0.1:" + port + "/";
            ProcessStartInfo start = new ProcessStartInfo("bash", Path.Combine(TestDatabase.SiteRoot, "..", "..", "start.sh")) { UseShellExecute = false };
            start.EnvironmentVariables["PORT"] = port.ToString();
            start.EnvironmentVariables["FASTCGI_PORT"] = FreePort().ToString();
            start.EnvironmentVariables["SITE_ROOT"] = Root;
            start.EnvironmentVariables["DATA_DIR"] = Path.Combine(Root, "App_Data", "run");
            server = Process.Start(start);
            using (HttpClient client = new HttpClient())
                for (DateTime until = DateTime.Now.AddMinutes(3); ; Thread.Sleep(500))
                {
                    try
                    {
                        if (client.GetAsync(BaseUrl + "Error.aspx").Result.StatusCode == HttpStatusCode.OK)
                            break;
                    }
                    catch (AggregateException) { }
                    if (DateTime.Now > until || server.HasExited)
                        throw new TimeoutException("start.sh did not serve the site");
                }
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                if (Path.GetFileName(file) != "configuration.xml")
                    File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from))
                if (Path.GetFileName(dir) != "obj")
                    Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        /// <summary>
        /// Saves configuration.xml with SetupProperties, as Setup does, with a key that is not
        /// valid; none, as before the first setup, when databasePath is null.
        /// </summary>
        public void Configure(string databasePath, params DisabledChannel[] disabledChannels)
        {
            string saved = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configuration.xml");
            string served = Path.Combine(Root, "configuration.xml");
            File.Delete(served);
            if (databasePath == null)
                return;
            new SetupProperties { DatabasePath = databasePath, Key = "NOT-A-VALID-KEY", DisabledChannels = disabledChannels }.Save();
            File.Move(saved, served);
        }

        public string ConfigurationXml
        {
            get { return File.ReadAllText(Path.Combine(Root, "configuration.xml")); }
        }

        /// <summary>A browser: keeps its session cookie and does not follow redirects.</summary>
        public HttpClient NewBrowser()
        {
            return new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(BaseUrl) };
        }

        /// <summary>Posts the page's form back with its hidden fields, the given fields, and the fields left out removed.</summary>
        public static HttpResponseMessage PostBack(HttpClient browser, string page, string html, Dictionary<string, string> fields, params string[] leftOut)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            foreach (Match input in Regex.Matches(html, "<input[^>]*type=\"(hidden|text|checkbox)\"[^>]*>"))
            {
                string name = Regex.Match(input.Value, "name=\"([^\"]*)\"").Groups[1].Value;
                Match value = Regex.Match(input.Value, "value=\"([^\"]*)\"");
                if (input.Groups[1].Value != "checkbox" || input.Value.Contains("checked"))
                    form[name] = WebUtility.HtmlDecode(value.Success ? value.Groups[1].Value : "on");
            }
            foreach (string name in leftOut)
                form.Remove(name);
            foreach (KeyValuePair<string, string> field in fields)
                form[field.Key] = field.Value;
            return browser.PostAsync(page, new FormUrlEncodedContent(form)).Result;
        }

        public void Dispose()
        {
            Process.Start("kill", "-TERM " + server.Id).WaitForExit();
            server.WaitForExit(20000);
            Directory.Delete(Root, true);
        }
    }

    /// <summary>A SOAP client of MonitorDataService.asmx whose answers are the site's own classes; it keeps one session.</summary>
    [WebServiceBinding(Namespace = "http://tempuri.org/")]
    public class ServiceClient : SoapHttpClientProtocol
    {
        public ServiceClient(TestSite site)
        {
            Url = site.BaseUrl + "MonitorDataService/MonitorDataService.asmx";
            CookieContainer = new CookieContainer();
        }

        /// <summary>The bytes chart.ashx answers for a chart URL, in this client's session.</summary>
        public byte[] Chart(string url)
        {
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.Cookie] = CookieContainer.GetCookieHeader(new Uri(url));
                byte[] bytes = client.DownloadData(url);
                Assert.Equal("image/png", client.ResponseHeaders[HttpResponseHeader.ContentType]);
                return bytes;
            }
        }

        [SoapDocumentMethod("http://tempuri.org/GetWattHour", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/")]
        public WattResults GetWattHour(string date, string time, int chartWidth, int chartHeight, ChartInfo[] chartInfos)
        {
            return (WattResults)Invoke("GetWattHour", new object[] { date, time, chartWidth, chartHeight, chartInfos })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetLastWattHour", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/")]
        public WattResults GetLastWattHour(string date, string time, int chartWidth, int chartHeight, ChartInfo[] chartInfos)
        {
            return (WattResults)Invoke("GetLastWattHour", new object[] { date, time, chartWidth, chartHeight, chartInfos })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetLastWatt", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/")]
        public WattResults GetLastWatt(string pgSQLInterval, int chartWidth, int chartHeight, ChartInfo[] chartInfos, string chartType)
        {
            return (WattResults)Invoke("GetLastWatt", new object[] { pgSQLInterval, chartWidth, chartHeight, chartInfos, chartType })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetHourlyKWH", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/")]
        public KWHResults GetHourlyKWH(string date, string hour, int chartWidth, int chartHeight, ChartInfo[] chartInfos, bool isStacked)
        {
            return (KWHResults)Invoke("GetHourlyKWH", new object[] { date, hour, chartWidth, chartHeight, chartInfos, isStacked })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetDailyKWH", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/")]
        public KWHResults GetDailyKWH(string date, int chartWidth, int chartHeight, ChartInfo[] chartInfos, bool isStacked)
        {
            return (KWHResults)Invoke("GetDailyKWH", new object[] { date, chartWidth, chartHeight, chartInfos, isStacked })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetWeeklyKWH", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/")]
        public KWHResults GetWeeklyKWH(string date, int chartWidth, int chartHeight, ChartInfo[] chartInfos, bool isStacked)
        {
            return (KWHResults)Invoke("GetWeeklyKWH", new object[] { date, chartWidth, chartHeight, chartInfos, isStacked })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetMonthlyKWH", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/")]
        public KWHResults GetMonthlyKWH(string date, int chartWidth, int chartHeight, ChartInfo[] chartInfos, bool isStacked)
        {
            return (KWHResults)Invoke("GetMonthlyKWH", new object[] { date, chartWidth, chartHeight, chartInfos, isStacked })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetYearlyKWH", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/")]
        public KWHResults GetYearlyKWH(int chartWidth, int chartHeight, ChartInfo[] chartInfos, bool isStacked)
        {
            return (KWHResults)Invoke("GetYearlyKWH", new object[] { chartWidth, chartHeight, chartInfos, isStacked })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetDaysKWH", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/")]
        public KWHResults GetDaysKWH(ChartInfo chartInfo, int chartWidth, int chartHeight, int subtractDays)
        {
            return (KWHResults)Invoke("GetDaysKWH", new object[] { chartInfo, chartWidth, chartHeight, subtractDays })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetApplicationInfo", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/")]
        public ApplicationInfo GetApplicationInfo(string applicationID)
        {
            return (ApplicationInfo)Invoke("GetApplicationInfo", new object[] { applicationID })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetConsumtion", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/")]
        public ConsumptionAnswer GetConsumtion(string applicationID, double target, int month, int year, int chartWidth, int chartHeight)
        {
            return (ConsumptionAnswer)Invoke("GetConsumtion", new object[] { applicationID, target, month, year, chartWidth, chartHeight })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetConsumtionDate", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/")]
        public ConsumptionAnswer GetConsumtionDate(string applicationID, double target, string selecteddate, int chartWidth, int chartHeight)
        {
            return (ConsumptionAnswer)Invoke("GetConsumtionDate", new object[] { applicationID, target, selecteddate, chartWidth, chartHeight })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetCurrentWatt", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/")]
        public double GetCurrentWatt(string applicationID)
        {
            return (double)Invoke("GetCurrentWatt", new object[] { applicationID })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetSummary", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/")]
        public ChannelSummary GetSummary(string applicationID, Channel channel)
        {
            return (ChannelSummary)Invoke("GetSummary", new object[] { applicationID, channel })[0];
        }
    }

    /// <summary>ConsumptionResult's answer as the client reads it: ConsumptionResult itself opens the site's database when made.</summary>
    public class ConsumptionAnswer
    {
        public string ChartUrl;
        public int ConsumptionTarget;
        public List<ConsumptionResultData> ConsumptionData;
    }
}
