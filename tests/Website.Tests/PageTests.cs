/*
 * Drives the web pages through an HTTP client as a browser would, and reads the rendered HTML back
 * with regular expressions. The TestSite comes from the "site" collection and is shared, while
 * each test gets its own TestDatabase and client. The constructor therefore resets the site to no
 * database, and each test that needs one configures it again. xUnit does not run classes of one
 * collection in parallel, which keeps these reconfigurations from clashing with ServiceTests.
 * Postbacks send a form built from a page fetched earlier, and PostFromAnotherMachine shows what a
 * non-local client gets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Website.MonitorDataService;
using Xunit;

namespace Website.Tests
{
    /// <summary>The pages as a browser uses them on the running site.</summary>
    [Collection("site")]
    public class PageTests : IDisposable
    {
        /// <summary>
        /// Prefix of the posted names of controls inside the content placeholder; their rendered
        /// ids are the same path joined with underscores.
        /// </summary>
        private const string Content = "ctl00$ContentPlaceHolder1$";
        private readonly TestSite site;
        private readonly TestDatabase db = new TestDatabase();
        private readonly HttpClient browser;

        /// <summary>
        /// xUnit constructs the class anew for every test, so each test starts from an unconfigured
        /// site and a new client.
        /// </summary>
        public PageTests(TestSite site)
        {
            this.site = site;
            site.Configure(null);
            browser = site.NewBrowser();
        }

        public void Dispose()
        {
            browser.Dispose();
            db.Dispose();
        }

        /// <summary>
        /// Blocks on the request and fails on any status but 200, so a redirect here fails the
        /// test.
        /// </summary>
        private string Get(string page)
        {
            HttpResponseMessage response = browser.GetAsync(page).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        private static string Label(string html, string id)
        {
            // A missing span gives an empty string, the same as an empty label, so a check for ""
            // also passes when the label is absent.
            return Regex.Match(html, "<span id=\"ctl00_ContentPlaceHolder1_" + id + "\">([^<]*)</span>").Groups[1].Value;
        }

        private static string TextBox(string html, string id)
        {
            // Expects the attributes in the order type, value, name, id; a box rendered in another
            // order, or missing, gives "". The value arrives HTML-encoded and is decoded.
            return WebUtility.HtmlDecode(Regex.Match(html, "<input type=\"text\" value=\"([^\"]*)\" name=\"[^\"]*\" id=\"ctl00_ContentPlaceHolder1_" + id + "\"").Groups[1].Value);
        }

        [Fact]
        public void Default_leads_to_Setup_before_setup_and_to_Error_with_a_key_that_is_not_valid()
        {
            // Location is read from the redirect itself, so the client must not follow redirects;
            // before setup Default sends the user to Setup.
            Assert.Equal("/Setup.aspx", browser.GetAsync("Default.aspx").Result.Headers.Location.OriginalString);

            // With a database but a product key the site does not accept, Default sends the user
            // to Error instead.
            site.Configure(db.DatabasePath);
            Assert.Equal("/Error.aspx", browser.GetAsync("Default.aspx").Result.Headers.Location.OriginalString);
            Assert.Contains("the product key is not valid", Get("Error.aspx"));
        }

        [Fact]
        public void Setup_shows_the_saved_settings_to_a_local_request_only()
        {
            site.Configure(db.DatabasePath);

            string html = Get("Setup.aspx");

            Assert.Contains("id=\"ctl00_ContentPlaceHolder1_pnlConfig\"", html);
            Assert.DoesNotContain("id=\"ctl00_ContentPlaceHolder1_pnlError\"", html);
            Assert.Equal(db.DatabasePath, TextBox(html, "txtDBPath"));

            string remote = site.PostFromAnotherMachine("Setup.aspx", new Dictionary<string, string>());
            Assert.Contains("id=\"ctl00_ContentPlaceHolder1_pnlError\"", remote);
            Assert.DoesNotContain("id=\"ctl00_ContentPlaceHolder1_pnlConfig\"", remote);
        }

        [Fact]
        public void Setup_refuses_a_missing_database_and_a_wrong_key_and_saves_nothing()
        {
            // The constructor left the site unconfigured, so the path box is empty.
            string html = Get("Setup.aspx");
            Assert.Equal("", TextBox(html, "txtDBPath"));

            // Both saves post against the first page's HTML. With a path that does not exist only
            // the database error shows, not the key error, although the key is wrong too.
            string missing = TestSite.PostBack(browser, "Setup.aspx", html, new Dictionary<string, string>
                { { Content + "txtKey", "WRONG-KEY" }, { Content + "txtDBPath", Path.Combine(db.Folder, "none.db") }, { Content + "Button1", "Save" } })
                .Content.ReadAsStringAsync().Result;
            Assert.Equal("Cannot find database. Please make sure the path specified is correct.", Label(missing, "lblDBError"));
            Assert.Equal("", Label(missing, "lblProductKeyError"));

            // With the real database the wrong key is reported, and no configuration.xml appears
            // in the site's root.
            string wrongKey = TestSite.PostBack(browser, "Setup.aspx", html, new Dictionary<string, string>
                { { Content + "txtKey", "WRONG-KEY" }, { Content + "txtDBPath", db.DatabasePath }, { Content + "Button1", "Save" } })
                .Content.ReadAsStringAsync().Result;
            Assert.Equal("The product key is not valid.", Label(wrongKey, "lblProductKeyError"));
            Assert.Equal("", Label(wrongKey, "lblDBError"));
            Assert.False(File.Exists(Path.Combine(site.Root, "configuration.xml")));
        }

        [Fact]
        public void EnabledChannels_lists_the_channels_and_saves_the_unchecked_as_disabled()
        {
            site.Configure(db.DatabasePath, new DisabledChannel { DeviceAddress = 2, ChannelName = "aux1kwh" });

            string html = Get("EnabledChannels.aspx");
            // Groups: 1 the box's posted name, 2 the checked attribute when present, 3 its value
            // as address|channel, 4 its label text.
            MatchCollection items = Regex.Matches(html, "<input id=\"[^\"]*\" type=\"checkbox\" name=\"([^\"]*)\"( checked=\"checked\")? value=\"([^\"]*)\" /><label[^>]*>([^<]*)</label>");
            // Two devices of seven channels each, listed device by device.
            Assert.Equal(14, items.Count);
            Assert.Equal(new[] { "1|ch2", "Main ch2", " checked=\"checked\"" }, new[] { items[1].Groups[3].Value, items[1].Groups[4].Value, items[1].Groups[2].Value });
            // Item 9 is the third of device 2's seven, aux1, which the configuration disabled, so
            // it renders unchecked.
            Assert.Equal(new[] { "2|aux1", "Shed aux1", "" }, new[] { items[9].Groups[3].Value, items[9].Groups[4].Value, items[9].Groups[2].Value });
            Dictionary<string, string> save = new Dictionary<string, string> { { Content + "Button1", "Save" } };

            // Like Setup, only a local request may change the settings.
            site.PostFromAnotherMachine("EnabledChannels.aspx", TestSite.Form(html, save, items[1].Groups[1].Value));
            // The remote save changed nothing: the only entry is still device 2's aux1.
            Assert.Single(Regex.Matches(site.ConfigurationXml, "<DisabledChannel>"));

            // The name given after the fields is item 1's box, device 1's ch2. After the local
            // save it is stored as a second DisabledChannel, with kwh appended to the channel, and
            // the page redirects to Default.
            HttpResponseMessage saved = TestSite.PostBack(browser, "EnabledChannels.aspx", html, save, items[1].Groups[1].Value);

            Assert.Equal("/Default.aspx", saved.Headers.Location.OriginalString);
            Assert.Equal(2, Regex.Matches(site.ConfigurationXml, "<DisabledChannel>").Count);
            Assert.Matches("<DeviceAddress>1</DeviceAddress>\\s*<ChannelName>ch2kwh</ChannelName>", site.ConfigurationXml);
            Assert.Matches("<DeviceAddress>2</DeviceAddress>\\s*<ChannelName>aux1kwh</ChannelName>", site.ConfigurationXml);
            // The service reads the saved list: device 1 now offers 7 − 1 = 6 channels.
            Assert.Equal(6, new ServiceClient(site).GetApplicationInfo("HOME").DeviceInfos[0].channels.Count);
        }

        [Fact]
        public void The_setup_link_shows_on_local_requests_but_not_on_Setup_and_leads_there()
        {
            site.Configure(db.DatabasePath);
            string error = Get("Error.aspx");
            Assert.Contains("id=\"ctl00_lblSetupLink\"", error);
            Assert.DoesNotContain("id=\"ctl00_lblSetupLink\"", Get("Setup.aspx"));

            // Posting a control's name as __EVENTTARGET makes the same postback a click on it
            // would; the answer is Setup, showing the saved path.
            string setup = TestSite.PostBack(browser, "Setup.aspx", error, new Dictionary<string, string> { { "__EVENTTARGET", "ctl00$lblSetupLink" } })
                .Content.ReadAsStringAsync().Result;
            Assert.Equal(db.DatabasePath, TextBox(setup, "txtDBPath"));
        }
    }
}
