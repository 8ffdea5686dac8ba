/*
 * Starts the real site for integration tests and drives it the way clients do. TestSite copies the
 * site root to a temporary folder, runs start.sh on free ports and waits until the site answers;
 * it is then shared by every test class in the "site" collection, with test parallelization turned
 * off for the assembly. Tests write configuration.xml through Configure, browse with NewBrowser
 * and PostBack, or send a raw FastCGI request through PostFromAnotherMachine so the site sees a
 * non-local client address. ServiceClient calls MonitorDataService.asmx over SOAP within one
 * cookie session and fetches chart images in that same session.
 */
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
    /// <summary>
    /// With xUnit's collection fixture, one TestSite is created for all classes in the "site"
    /// collection and disposed after the last of them.
    /// </summary>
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
        /// <summary>
        /// Nginx listens on one port and forwards to this FastCGI port; PostFromAnotherMachine
        /// connects here directly and bypasses nginx.
        /// </summary>
        private readonly int fastCgiPort = FreePort();
        private readonly Process server;

        public TestSite()
        {
            // The copy is made before start.sh runs, so the served root starts with no
            // configuration.xml.
            Copy(TestDatabase.SiteRoot, Root);
            int port = FreePort();
            BaseUrl = "http://127.0.0.1:" + port + "/";
            // start.sh is found two levels above src/Website and is run through bash; the
            // environment below passes it the ports, the site root and a data folder inside the
            // copy.
            ProcessStartInfo start = new ProcessStartInfo("bash", Path.Combine(TestDatabase.SiteRoot, "..", "..", "start.sh")) { UseShellExecute = false };
            start.EnvironmentVariables["PORT"] = port.ToString();
            start.EnvironmentVariables["FASTCGI_PORT"] = fastCgiPort.ToString();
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
                    // Polling also stops if the script has exited, so a failed start ends at once
                    // instead of after the full three minutes.
                    if (DateTime.Now > until || server.HasExited)
                        throw new TimeoutException("start.sh did not serve the site");
                }
        }

        private static int FreePort()
        {
            // Binding port 0 makes the system pick a free loopback port; the listener is stopped
            // so the site can bind that port itself.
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
            // The served file is deleted first: a null path leaves the site unconfigured, and
            // File.Move would fail if the target already existed.
            File.Delete(served);
            if (databasePath == null)
                return;
            new SetupProperties { DatabasePath = databasePath, Key = "NOT-A-VALID-KEY", DisabledChannels = disabledChannels }.Save();
            // Save leaves its file in the test's base directory, so it is moved into the served
            // root.
            File.Move(saved, served);
        }

        public string ConfigurationXml
        {
            get { return File.ReadAllText(Path.Combine(Root, "configuration.xml")); }
        }

        /// <summary>A browser: keeps its session cookie and does not follow redirects.</summary>
        public HttpClient NewBrowser()
        {
            // Redirects are not followed, so a test can check a 302 and its Location; the cookie
            // container keeps the ASP.NET session between requests.
            return new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(BaseUrl) };
        }

        /// <summary>Posts the page's form back with its hidden fields, the given fields, and the fields left out removed.</summary>
        public static HttpResponseMessage PostBack(HttpClient browser, string page, string html, Dictionary<string, string> fields, params string[] leftOut)
        {
            // .Result blocks until the response arrives.
            return browser.PostAsync(page, new FormUrlEncodedContent(Form(html, fields, leftOut))).Result;
        }

        /// <summary>The page's form as PostBack posts it.</summary>
        public static Dictionary<string, string> Form(string html, Dictionary<string, string> fields, params string[] leftOut)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            // Only input tags whose type is hidden, text or checkbox in double quotes are
            // collected; other controls are not.
            foreach (Match input in Regex.Matches(html, "<input[^>]*type=\"(hidden|text|checkbox)\"[^>]*>"))
            {
                string name = Regex.Match(input.Value, "name=\"([^\"]*)\"").Groups[1].Value;
                Match value = Regex.Match(input.Value, "value=\"([^\"]*)\"");
                // A checkbox is posted only if its tag contains "checked", and with the value "on"
                // when it has none, as a browser does.
                if (input.Groups[1].Value != "checkbox" || input.Value.Contains("checked"))
                    form[name] = WebUtility.HtmlDecode(value.Success ? value.Groups[1].Value : "on");
            }
            // Left-out names are removed before the given fields are applied, so a name that is
            // both left out and given is still posted with the given value.
            foreach (string name in leftOut)
                form.Remove(name);
            foreach (KeyValuePair<string, string> field in fields)
                form[field.Key] = field.Value;
            return form;
        }

        /// <summary>
        /// Posts a form to a page as a client on another machine would reach it through nginx: the
        /// FastCGI request nginx would send, with that client's address, straight to the server.
        /// Answers the response's headers and body.
        /// </summary>
        public string PostFromAnotherMachine(string page, Dictionary<string, string> form)
        {
            // The form is URL-encoded exactly as PostBack encodes it, and its length goes into
            // CONTENT_LENGTH.
            byte[] body = new FormUrlEncodedContent(form).ReadAsByteArrayAsync().Result;
            // REMOTE_ADDR is a documentation address (TEST-NET-1): only named, never reached.
            Dictionary<string, string> parameters = new Dictionary<string, string>
            {
                { "REQUEST_METHOD", "POST" }, { "QUERY_STRING", "" }, { "CONTENT_TYPE", "application/x-www-form-urlencoded" },
                { "CONTENT_LENGTH", body.Length.ToString() }, { "SCRIPT_NAME", "/" + page }, { "REQUEST_URI", "/" + page },
                { "DOCUMENT_URI", "/" + page }, { "DOCUMENT_ROOT", Root }, { "SCRIPT_FILENAME", Path.Combine(Root, page) },
                { "PATH_INFO", "" }, { "SERVER_PROTOCOL", "HTTP/1.1" }, { "GATEWAY_INTERFACE", "CGI/1.1" },
                { "REMOTE_ADDR", "192.0.2.10" }, { "REMOTE_PORT", "40000" }, { "SERVER_ADDR", "127.0.0.1" },
                { "SERVER_PORT", new Uri(BaseUrl).Port.ToString() }, { "SERVER_NAME", "127.0.0.1" }, { "HTTP_HOST", new Uri(BaseUrl).Authority },
            };
            // FastCGI name-value pairs: every name here is under 128 bytes, so its length takes
            // one byte; a value length over 127 takes four big-endian bytes with the top bit set,
            // so 200 becomes 80 00 00 C8.
            MemoryStream pairs = new MemoryStream();
            foreach (KeyValuePair<string, string> parameter in parameters)
            {
                byte[] name = System.Text.Encoding.UTF8.GetBytes(parameter.Key), value = System.Text.Encoding.UTF8.GetBytes(parameter.Value);
                pairs.WriteByte((byte)name.Length);
                if (value.Length > 127)
                    pairs.Write(new[] { (byte)(0x80 | value.Length >> 24), (byte)(value.Length >> 16), (byte)(value.Length >> 8), (byte)value.Length }, 0, 4);
                else
                    pairs.WriteByte((byte)value.Length);
                pairs.Write(name, 0, name.Length);
                pairs.Write(value, 0, value.Length);
            }
            using (TcpClient client = new TcpClient("127.0.0.1", fastCgiPort))
            {
                NetworkStream stream = client.GetStream();
                // A BEGIN_REQUEST record with role 1 (responder) and flags 0, so the server closes
                // the connection when the request ends.
                WriteRecord(stream, 1, new byte[] { 0, 1, 0, 0, 0, 0, 0, 0 });
                WriteRecord(stream, 4, pairs.ToArray());
                // An empty PARAMS record ends the parameters, and the empty STDIN record after the
                // body ends the input; the server waits for both.
                WriteRecord(stream, 4, new byte[0]);
                WriteRecord(stream, 5, body);
                WriteRecord(stream, 5, new byte[0]);
                MemoryStream output = new MemoryStream();
                // Reads records until END_REQUEST (type 3); bytes 4–5 of a header hold the content
                // length and byte 6 the padding.
                for (byte[] header = Read(stream, 8); header[1] != 3; header = Read(stream, 8))
                {
                    // The padding is read with the content and then dropped: with length 300 and
                    // padding 4, 304 bytes are read and only 300 are kept.
                    byte[] content = Read(stream, (header[4] << 8 | header[5]) + header[6]);
                    // Only STDOUT (type 6) is kept, so the result is the response's header lines
                    // and body; STDERR records are discarded.
                    if (header[1] == 6)
                        output.Write(content, 0, header[4] << 8 | header[5]);
                }
                return System.Text.Encoding.UTF8.GetString(output.ToArray());
            }
        }

        /// <summary>A FastCGI record of request 1: type, then content, which here stays under 64 KiB.</summary>
        private static void WriteRecord(Stream stream, byte type, byte[] content)
        {
            // Header: version 1, type, request ID 1 in two bytes, a two-byte content length, no
            // padding, one reserved byte. The length field holds at most 65535 bytes.
            stream.Write(new byte[] { 1, type, 0, 1, (byte)(content.Length >> 8), (byte)content.Length, 0, 0 }, 0, 8);
            stream.Write(content, 0, content.Length);
        }

        private static byte[] Read(Stream stream, int count)
        {
            byte[] bytes = new byte[count];
            // Stream.Read can return fewer bytes than asked for, so it loops; a return of 0 means
            // the server closed the connection before count bytes arrived.
            for (int read = 0; read < count; )
            {
                int got = stream.Read(bytes, read, count - read);
                if (got == 0)
                    throw new EndOfStreamException();
                read += got;
            }
            return bytes;
        }

        public void Dispose()
        {
            // Sends SIGTERM to the bash process that runs start.sh, then waits up to 20 seconds
            // for it to exit before the copy is deleted.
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
            // The service path is relative to the site root, so it is appended to BaseUrl.
            Url = site.BaseUrl + "MonitorDataService/MonitorDataService.asmx";
            // A cookie container keeps the ASP.NET session cookie between calls, so later calls
            // and Chart run in the same session.
            CookieContainer = new CookieContainer();
        }

        /// <summary>The bytes chart.ashx answers for a chart URL, in this client's session.</summary>
        public byte[] Chart(string url)
        {
            using (WebClient client = new WebClient())
            {
                // WebClient has no cookie container of its own, so the SOAP session's cookies for
                // that URL are copied into the Cookie header for chart.ashx.
                client.Headers[HttpRequestHeader.Cookie] = CookieContainer.GetCookieHeader(new Uri(url));
                byte[] bytes = client.DownloadData(url);
                Assert.Equal("image/png", client.ResponseHeaders[HttpResponseHeader.ContentType]);
                return bytes;
            }
        }

        [SoapDocumentMethod("http://tempuri.org/GetWattHour", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/")]
        public WattResults GetWattHour(string date, string time, int chartWidth, int chartHeight, ChartInfo[] chartInfos)
        {
            // Invoke returns the response parts as an array; element 0 is the method's return
            // value, which is cast to the site's own class. The other methods below work the same
            // way.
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
        /// <summary>
        /// The public fields are the answer's elements; the SOAP deserializer fills them by name.
        /// </summary>
        public string ChartUrl;
        public int ConsumptionTarget;
        public List<ConsumptionResultData> ConsumptionData;
    }
}
