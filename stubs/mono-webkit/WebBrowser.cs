// Stand-in for a browser engine: Mono's WebBrowser has none on Linux, and loads this one as
// Mono.WebKit.WebBrowser from mono-webkit.dll when MONO_BROWSER_ENGINE=webkit. It draws no page and
// runs no script. It loads each page with WebRequest, and so through WebRequest.DefaultWebProxy,
// requests each resource that the page names in a src attribute, keeps the history, and raises the
// events that Mono's WebBrowser turns into its own, on the thread that asked for the page. A page that
// can't be loaded, or a load that is stopped, commits res://ieframe.dll/navcancl.htm, as Internet
// Explorer does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

namespace Mono.WebKit
{
    public class WebBrowser : IWebBrowser, INavigation
    {
        private const string Cancelled = "res://ieframe.dll/navcancl.htm";
        private readonly List<string> history = new List<string>();
        private int index = -1;
        private int load;
        private WebRequest loading;
        private Control owner;

        public event AlertEventHandler Alert;
        public event ContextMenuEventHandler ContextMenuShown;
        public event CreateNewWindowEventHandler CreateNewWindow;
        public event EventHandler Focus;
        public event NodeEventHandler KeyDown, KeyPress, KeyUp, MouseClick, MouseDoubleClick, MouseDown, MouseEnter, MouseLeave, MouseMove, MouseUp;
        public event LoadCommitedEventHandler LoadCommited;
        public event LoadFinishedEventHandler LoadFinished;
        public event LoadStartedEventHandler LoadStarted;
        public event NavigationRequestedEventHandler NavigationRequested;
        public event ProgressChangedEventHandler ProgressChanged;
        public event SecurityChangedEventHandler SecurityChanged;
        public event StatusChangedEventHandler StatusChanged;

        public IDocument Document { get; private set; }
        public bool Initialized { get { return true; } }
        public INavigation Navigation { get { return this; } }
        public bool Offline { get; set; }
        public IWindow Window { get { return null; } }
        public bool CanGoBack { get { return index > 0; } }
        public bool CanGoForward { get { return index < history.Count - 1; } }
        public int HistoryCount { get { return history.Count; } }

        public bool Load(IntPtr handle, int width, int height)
        {
            owner = Control.FromHandle(handle);
            return true;
        }

        public void Activate() { }
        public void Deactivate() { }
        public void ExecuteScript(string script) { }
        public void FocusIn(FocusOption focus) { }
        public void FocusOut() { }
        public void Render(byte[] data) { }
        public void Render(string html) { }
        public void Render(string html, string uri, string contentType) { }
        public void Resize(int width, int height) { }
        public void Shutdown() { }

        public void Go(string url)
        {
            Open(url.Contains("://") || url.StartsWith("about:") ? url : "http://" + url, -1);
        }

        public void Go(string url, LoadFlags flags)
        {
            Go(url);
        }

        public void Go(int index)
        {
            Go(index, false);
        }

        public void Go(int index, bool relative)
        {
            int position = relative ? this.index + index : index;
            if (position >= 0 && position < history.Count)
            {
                Open(history[position], position);
            }
        }

        public bool Back()
        {
            bool can = CanGoBack;
            Go(-1, true);
            return can;
        }

        public bool Forward()
        {
            bool can = CanGoForward;
            Go(1, true);
            return can;
        }

        public void Home()
        {
            Go("about:blank");
        }

        public void Reload()
        {
            Go(0, true);
        }

        public void Reload(ReloadOption option)
        {
            Go(0, true);
        }

        public void Stop()
        {
            if (loading != null)
            {
                loading.Abort();
                Finish(++load, -1, Cancelled, null);
            }
        }

        // Opens an address; position is the history entry that it becomes, or -1 for a new one.
        private void Open(string url, int position)
        {
            LoadStartedEventArgs started = new LoadStartedEventArgs(url, "");
            LoadStarted?.Invoke(this, started);
            if (started.Cancel)
            {
                return;
            }
            int id = ++load;
            if (url == "about:blank")
            {
                Finish(id, position, url, "");
                return;
            }
            try
            {
                loading = WebRequest.Create(url);
            }
            catch (System.Exception)
            {
                Finish(id, position, Cancelled, null);
                return;
            }
            WebRequest request = loading;
            new Thread(() =>
            {
                string address = Cancelled, html = null;
                try
                {
                    Report(id, url);
                    using (WebResponse response = request.GetResponse())
                    {
                        html = new StreamReader(response.GetResponseStream()).ReadToEnd();
                        address = response.ResponseUri.AbsoluteUri;
                    }
                    foreach (Match source in Regex.Matches(html, "src\\s*=\\s*[\"']?([^\"'\\s>]+)", RegexOptions.IgnoreCase))
                    {
                        string resource = new Uri(new Uri(address), source.Groups[1].Value).AbsoluteUri;
                        Report(id, resource);
                        try
                        {
                            WebRequest.Create(resource).GetResponse().Close();
                        }
                        catch (WebException)
                        {
                            // A resource that can't be had is left out, as a renderer leaves it.
                        }
                    }
                }
                catch (System.Exception)
                {
                    address = Cancelled;
                }
                Post(() => Finish(id, position, address, html));
            }) { IsBackground = true }.Start();
        }

        private void Report(int id, string message)
        {
            Post(() =>
            {
                if (id == load)
                {
                    StatusChanged?.Invoke(this, new StatusChangedEventArgs(message, 0));
                }
            });
        }

        // Runs an action on the thread of the browser's window, the one that asked for the page.
        private void Post(Action action)
        {
            try
            {
                owner.BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
                // The browser was closed.
            }
        }

        private void Finish(int id, int position, string address, string html)
        {
            if (id != load)
            {
                return;
            }
            loading = null;
            if (address == Cancelled)
            {
                LoadCommited?.Invoke(this, new LoadCommitedEventArgs(address));
                return;
            }
            if (position < 0)
            {
                history.RemoveRange(index + 1, history.Count - index - 1);
                history.Add(address);
                position = history.Count - 1;
            }
            index = position;
            Document = (IDocument)new Page(address, Regex.Match(html, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value).GetTransparentProxy();
            LoadCommited?.Invoke(this, new LoadCommitedEventArgs(address));
            LoadFinished?.Invoke(this, new LoadFinishedEventArgs(address));
        }

        // The loaded page, as far as Mono's WebBrowser reads it: its address and its title.
        private class Page : RealProxy
        {
            private readonly string url, title;

            internal Page(string url, string title) : base(typeof(IDocument))
            {
                this.url = url;
                this.title = title;
            }

            public override IMessage Invoke(IMessage message)
            {
                IMethodCallMessage call = (IMethodCallMessage)message;
                // In this stub, every IDocument member other than the Url and Title getters
                // answers null, where a real engine's document gives the page's DOM.
                object value = call.MethodName == "get_Url" ? url : call.MethodName == "get_Title" ? title : null;
                return new ReturnMessage(value, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
