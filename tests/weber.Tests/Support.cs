/*
 * Shared test harness. App runs Helper.AppInit once per run and keeps the default proxy from
 * before and after that call. It runs each test on its own STA thread with a fresh MainForm and
 * rethrows any failure on the test thread. It also types addresses, waits on conditions and finds
 * toolbar items. Site is a local HttpListener on a free port that logs each requested path and
 * answers with a settable body. Tests run one at a time because they share the process-wide
 * DefaultWebProxy and the window's filter state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace weber.Tests
{
    // Starts the proxy once for the whole run, as Program does, and opens each test's MainForm.
    internal static class App
    {
        /// <summary>
        /// Static field initializers run before the static constructor body, so this is the proxy
        /// the process had before AppInit ran.
        /// </summary>
        internal static readonly IWebProxy Before = WebRequest.DefaultWebProxy;
        internal static readonly IWebProxy Proxy;

        static App()
        {
            // Set before AppInit and before any MainForm exists, so Mono's WebBrowser loads the
            // Mono.WebKit engine.
            Environment.SetEnvironmentVariable("MONO_BROWSER_ENGINE", "webkit");
            Helper.AppInit();
            // The proxy AppInit left in place, kept so that a test which detaches it can restore
            // it.
            Proxy = WebRequest.DefaultWebProxy;
        }

        internal static string Get(string url)
        {
            // WebClient goes through WebRequest.DefaultWebProxy, so Get sees only what the proxy
            // lets through; a refused or failed request throws WebException.
            return new WebClient().DownloadString(url);
        }

        // Shows a MainForm on a UI thread of its own and runs the test there.
        internal static void Run(Action<MainForm> test)
        {
            // The exception is captured on the UI thread and rethrown here with its original stack
            // trace, so xUnit reports it against the test.
            ExceptionDispatchInfo error = null;
            Thread thread = new Thread(() =>
            {
                try
                {
                    using (MainForm form = new MainForm())
                    {
                        form.Show();
                        test(form);
                    }
                }
                catch (Exception e)
                {
                    error = ExceptionDispatchInfo.Capture(e);
                }
            });
            // WinForms controls need a single-threaded apartment, as Program's [STAThread] Main
            // provides.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            error?.Throw();
        }

        internal static void Until(Func<bool> done)
        {
            // Pumps the UI thread's messages every 10 ms so that work posted with BeginInvoke,
            // such as the browser's events, runs. It stops after 1000 rounds (about 10 s), then
            // asserts the condition one last time.
            for (int i = 0; i < 1000 && !done(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(done());
        }

        // Types an address into the address box and presses Enter.
        internal static void Enter(MainForm form, string address)
        {
            ToolStripTextBox url = Item<ToolStripTextBox>(form, "txtUrl");
            url.Text = address;
            // ToolStripTextBox offers no public way to raise a key press, so
            // ToolStripControlHost's OnKeyPress is invoked by reflection with the Enter character
            // (13).
            typeof(ToolStripControlHost).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(url, new object[] { new KeyPressEventArgs((char)Keys.Enter) });
        }

        // Waits until the page that the tab is opening has loaded, and returns the address box.
        internal static string Loaded(MainForm form)
        {
            // A load that should have started must already show the wait cursor; the wait ends
            // when the cursor is back at Default.
            Assert.Equal(Cursors.WaitCursor, form.Cursor);
            Until(() => form.Cursor == Cursors.Default);
            return Item<ToolStripTextBox>(form, "txtUrl").Text;
        }

        internal static T Item<T>(MainForm form, string name) where T : ToolStripItem
        {
            // Searches every ToolStrip on the form, menu and status bar included. Single throws if
            // the name is missing or appears twice.
            return (T)form.Controls.OfType<ToolStrip>().SelectMany(s => s.Items.Cast<ToolStripItem>()).Single(i => i.Name == name);
        }
    }

    // A web server on this machine that records the paths it is asked for.
    internal sealed class Site : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Added to under a lock, since HttpListener callbacks can run on several threads at once.
        /// </summary>
        internal readonly List<string> Requests = new List<string>();
        internal readonly string Root;
        /// <summary>
        /// The default body is a page titled "page", which HelperTests finds with Contains("page").
        /// </summary>
        internal Func<HttpListenerContext, string> Answer = c => "<html><title>page</title></html>";

        internal Site(string host)
        {
            // Port 0 lets the OS pick a free port; the probe is then stopped so the HttpListener
            // can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Root = "http://" + host + ":" + port + "/";
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            listener.BeginGetContext(Serve, null);
        }

        private void Serve(IAsyncResult result)
        {
            try
            {
                HttpListenerContext context = listener.EndGetContext(result);
                // The next request is accepted before this one is answered, so an Answer that
                // blocks, as in the slow-load tests, does not hold up other requests.
                listener.BeginGetContext(Serve, null);
                lock (Requests)
                {
                    Requests.Add(context.Request.Url.PathAndQuery);
                }
                byte[] body = Encoding.UTF8.GetBytes(Answer(context));
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The listener was closed, or the client went away.
            }
        }

        internal void RedirectTo(string url)
        {
            Answer = c =>
            {
                // HttpListenerResponse.Redirect sets status 302 with a Location header; the empty
                // string becomes the body.
                c.Response.Redirect(url);
                return "";
            };
        }

        public void Dispose()
        {
            // Closing the listener ends the pending BeginGetContext. Its EndGetContext then
            // throws, and Serve swallows that.
            listener.Close();
        }
    }
}
