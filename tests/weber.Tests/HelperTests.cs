using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using weber.Base;
using Xunit;

namespace weber.Tests
{
    public class HelperTests
    {
        [Fact]
        public void StartOpensTheWindowWithItsBarsOneTabAndTheProxy()
        {
            App.Run(form =>
            {
                Assert.Equal("weber", form.Text);
                Assert.Equal(new[] { "&File", "&Edit", "&View", "F&avorites", "&Settings", "&Help" }, form.MainMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
                ToolStrip toolbar = form.Controls.OfType<ToolStrip>().Single(s => !(s is MenuStrip) && !(s is StatusStrip));
                Assert.Equal(new[] { "btnBack", "btnForward", "txtUrl", "btnRefresh", "btnStop" }, toolbar.Items.Cast<ToolStripItem>().Select(i => i.Name));
                Assert.Single(form.Controls.OfType<BaseTabControl>().Single().TabPages);
                Assert.Single(form.Controls.OfType<StatusStrip>());
            });
            // The system proxy is expected on port 9898 even for localhost, and opening a TCP
            // connection shows that its listener is up.
            Assert.Equal(new Uri("http://127.0.0.1:9898"), WebRequest.DefaultWebProxy.GetProxy(new Uri("http://localhost/")));
            using (new TcpClient("127.0.0.1", 9898))
            {
            }
        }

        [Fact]
        public void AClickInTheAddressBoxSelectsTheAddressUnlessPartIsSelected()
        {
            App.Run(form =>
            {
                ToolStripTextBox url = App.Item<ToolStripTextBox>(form, "txtUrl");
                url.Text = "http://example.com/";
                url.Select(0, 0);
                url.PerformClick();
                Assert.Equal(url.Text.Length, url.SelectionLength);
                url.Select(7, 3);
                url.PerformClick();
                Assert.Equal(3, url.SelectionLength);
            });
        }

        [Fact]
        public void WhileAPageIsSavedOnlyItsSitePassesForThisProcess()
        {
            using (Site page = new Site("127.0.0.1"))
            using (Site other = new Site("localhost"))
            {
                Guid browser = Guid.NewGuid();
                // While a request is saved for this browser id, only that request's site is
                // expected to pass the proxy for this process. DeleteRequest in finally lifts the
                // filter so later tests are not affected.
                Helper.SaveRequest(browser, new Uri(page.Root));
                try
                {
                    Assert.Contains("page", App.Get(page.Root + "a"));
                    // From this test process, another site is expected to be refused before it
                    // reaches its server, so other.Requests stays empty.
                    Assert.Throws<WebException>(() => App.Get(other.Root + "b"));
                    Assert.Empty(other.Requests);
                    // curl runs as a different process, so its request through the proxy is
                    // expected to pass. --noproxy "" keeps a NO_PROXY setting from sending
                    // localhost around the proxy.
                    Process curl = Process.Start(new ProcessStartInfo("curl", "-sf --noproxy \"\" -x http://127.0.0.1:9898 " + other.Root + "c") { UseShellExecute = false });
                    curl.WaitForExit();
                    Assert.Equal(0, curl.ExitCode);
                    Assert.Equal(new[] { "/c" }, other.Requests);
                    // After the other site is saved for the same browser id, that site is expected
                    // to pass as well.
                    Helper.SaveRequest(browser, new Uri(other.Root));
                    Assert.Contains("page", App.Get(other.Root + "d"));
                }
                finally
                {
                    Helper.DeleteRequest(browser);
                }
            }
        }

        [Fact]
        public void ClosingTheWindowDetachesTheProxy()
        {
            App.Run(form =>
            {
                // While the window is open, the default proxy must differ from the one the process
                // had before AppInit.
                Assert.NotSame(App.Before, WebRequest.DefaultWebProxy);
                form.Close();
            });
            Assert.Same(App.Before, WebRequest.DefaultWebProxy);
            // Restores the proxy that AppInit installed, since App starts it only once for the
            // whole run and later tests go through it.
            WebRequest.DefaultWebProxy = App.Proxy;
        }

        [Fact]
        public void SitesCompareByTheirLastLabelsAndThreeUnderACountryCode()
        {
            Func<string, string> key = host => new RequestInfo(Guid.Empty, new Uri("http://" + host + "/")).UrlKey;
            Assert.Equal(key("www.bbc.co.uk"), key("news.bbc.co.uk"));
            Assert.NotEqual(key("www.bbc.co.uk"), key("www.abc.co.uk"));
            Assert.Equal(key("a.example.com"), key("b.example.com"));
            Assert.Equal("localhost", key("localhost"));
            Assert.NotEqual(key("localhost"), key("127.0.0.1"));
        }
    }
}
