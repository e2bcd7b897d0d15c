/*
 * Drives MainForm through App and Site. Each test opens a window, types addresses into txtUrl or
 * clicks toolbar buttons, then checks the address box, the cursor, the status label and the paths
 * each local Site was asked for. App.Loaded both asserts that a load is under way (the wait
 * cursor) and waits for it to end, so it follows each step that should load a page.
 */
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace weber.Tests
{
    public class BrowserTests
    {
        [Fact]
        public void TheFirstTabOpensItsHomePage()
        {
            // about:blank is committed by the webkit engine without any web request, so this test
            // needs no Site.
            App.Run(form => Assert.Equal("about:blank", App.Item<ToolStripTextBox>(form, "txtUrl").Text));
        }

        [Fact]
        public void AnAddressAndEnterOpensItAndABlankOneDoesNothing()
        {
            using (Site page = new Site("127.0.0.1"))
            {
                App.Run(form =>
                {
                    App.Enter(form, page.Root + "a");
                    Assert.Equal(page.Root + "a", App.Loaded(form));
                    // A blank address is expected to start no load. App.Loaded is not used here
                    // because it would fail on the missing wait cursor; the cursor must simply
                    // still be Default.
                    App.Enter(form, " ");
                    Assert.Equal(Cursors.Default, form.Cursor);
                });
                Assert.Equal(new[] { "/a" }, page.Requests);
            }
        }

        [Fact]
        public void BackForwardAndRefreshMoveThroughTheHistory()
        {
            using (Site page = new Site("127.0.0.1"))
            {
                App.Run(form =>
                {
                    App.Enter(form, page.Root + "a");
                    App.Loaded(form);
                    App.Enter(form, page.Root + "b");
                    App.Loaded(form);
                    App.Item<ToolStripButton>(form, "btnBack").PerformClick();
                    Assert.Equal(page.Root + "a", App.Loaded(form));
                    App.Item<ToolStripButton>(form, "btnForward").PerformClick();
                    Assert.Equal(page.Root + "b", App.Loaded(form));
                    App.Item<ToolStripButton>(form, "btnRefresh").PerformClick();
                    App.Loaded(form);
                });
                // /a and /b come from typing. Back fetches /a again and Forward fetches /b again,
                // because the engine re-requests history entries rather than keeping them. Refresh
                // fetches /b a third time.
                Assert.Equal(new[] { "/a", "/b", "/a", "/b", "/b" }, page.Requests);
            }
        }

        [Fact]
        public void StopEndsASlowLoad()
        {
            using (ManualResetEvent answer = new ManualResetEvent(false))
            using (Site page = new Site("127.0.0.1"))
            {
                // The handler holds the server for up to 10 s, until answer is set after the test,
                // so the page is still loading when Stop is clicked.
                page.Answer = c =>
                {
                    answer.WaitOne(10000);
                    return "";
                };
                App.Run(form =>
                {
                    App.Enter(form, page.Root + "slow");
                    // Waits until the server has the request, so Stop ends a load that is in
                    // flight rather than one not yet sent.
                    App.Until(() => page.Requests.Count == 1);
                    App.Item<ToolStripButton>(form, "btnStop").PerformClick();
                    // Stop ends the load without a finished page, so App.Loaded is not used; the
                    // cursor must be back at Default at once.
                    Assert.Equal(Cursors.Default, form.Cursor);
                });
                // Lets the blocked server callback return before the Site is disposed.
                answer.Set();
            }
        }

        [Fact]
        public void TheStatusBarShowsWhatIsLoadingUntilThePageHasLoaded()
        {
            using (ManualResetEvent answer = new ManualResetEvent(false))
            using (Site page = new Site("127.0.0.1"))
            {
                page.Answer = c =>
                {
                    if (c.Request.Url.AbsolutePath == "/a")
                    {
                        // /a names slow.png, which the engine requests after the page itself; that
                        // request blocks until answer is set, so the status label stays on its
                        // address.
                        return "<img src=\"slow.png\">";
                    }
                    answer.WaitOne(10000);
                    return "";
                };
                App.Run(form =>
                {
                    ToolStripItem status = App.Item<ToolStripStatusLabel>(form, "lblStatus");
                    App.Enter(form, page.Root + "a");
                    // The engine resolves each src against the page address before reporting it:
                    // src="slow.png" under Root + "a" gives Root + "slow.png".
                    App.Until(() => status.Text == page.Root + "slow.png");
                    answer.Set();
                    App.Loaded(form);
                    // Once the load has finished, the label is expected to be empty.
                    Assert.Equal("", status.Text);
                });
            }
        }

        [Fact]
        public void APageGetsItsOwnSitesImagesAndNoOtherSites()
        {
            using (Site page = new Site("127.0.0.1"))
            using (Site other = new Site("localhost"))
            {
                page.Answer = c => "<img src=\"/own.png\"><img src='" + other.Root + "other.png'>";
                App.Run(form =>
                {
                    App.Enter(form, page.Root);
                    App.Loaded(form);
                    Assert.Empty(Helper.AllowedSessions);
                });
                // The page and /own.png are expected to reach the page's Site, while other.png
                // must be stopped before it reaches the other Site.
                Assert.Equal(new[] { "/", "/own.png" }, page.Requests);
                Assert.Empty(other.Requests);
            }
        }

        [Fact]
        public void ARedirectToAnotherSiteOpensItsPage()
        {
            using (Site target = new Site("localhost"))
            using (Site page = new Site("127.0.0.1"))
            {
                page.RedirectTo(target.Root + "b");
                App.Run(form =>
                {
                    App.Enter(form, page.Root + "a");
                    Assert.Equal(target.Root + "b", App.Loaded(form));
                });
                // A redirect to another site is expected to be fetched, unlike a cross-site image.
                Assert.Equal(new[] { "/b" }, target.Requests);
            }
        }
    }
}
