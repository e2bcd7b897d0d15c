/*
 * Filters this process's HTTP traffic through a local FiddlerCore proxy so pages load only from
 * domains a browser is currently navigating to. Browsers record each target with SaveRequest, one
 * entry per browser id, and BeforeRequest aborts any session whose domain key matches no entry. A
 * 301 or 302 reply moves the entry to the Location target, and DeleteRequest drops it once the
 * page finishes. AppInit must run before navigation and AppCleanup at exit.
 */
using Fiddler;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using weber.Base;

namespace weber
{
    internal static class Helper
    {
        private const string ProxyServerIPAddress = "127.0.0.1";
        private const int ProxyServerPortNumber = 9898;
        /// <summary>
        /// Sessions aborted or let through since the last DeleteRequest; every DeleteRequest
        /// empties both lists.
        /// </summary>
        internal static List<Session> AbortedSessions = new List<Session>();
        internal static List<Session> AllowedSessions = new List<Session>();
        /// <summary>
        /// Only sessions opened by this process are filtered; the handlers ignore other programs'
        /// traffic passing through the system proxy.
        /// </summary>
        private static int CurrentProcessID = Process.GetCurrentProcess().Id;
        private static List<RequestInfo> Requests = new List<RequestInfo>();
        /// <summary>
        /// Guards Requests and both session lists, which proxy callbacks and UI event handlers both
        /// touch.
        /// </summary>
        private static object _lockObj = new object();

        internal static void AppInit()
        {
            // Registers as the system proxy with SSL decryption so HTTPS sessions also reach the
            // handlers below.
            FiddlerApplication.Startup(ProxyServerPortNumber, FiddlerCoreStartupFlags.CaptureLocalhostTraffic | FiddlerCoreStartupFlags.DecryptSSL | FiddlerCoreStartupFlags.RegisterAsSystemProxy | FiddlerCoreStartupFlags.ChainToUpstreamGateway | FiddlerCoreStartupFlags.MonitorAllConnections);
            FiddlerApplication.BeforeRequest += new SessionStateHandler(FiddlerApplication_BeforeRequest);
            FiddlerApplication.AfterSessionComplete += new SessionStateHandler(FiddlerApplication_AfterSessionComplete);
        }

        private static void FiddlerApplication_AfterSessionComplete(Session oSession)
        {
            // On a redirect, the matching browser's entry moves to the Location, resolved against
            // the original URL so a relative Location works; otherwise the redirected page's
            // domain would be aborted.
            if (301 == oSession.responseCode || 302 == oSession.responseCode)
            {
                if (oSession.LocalProcessID == CurrentProcessID)
                {
                    RequestInfo req = new RequestInfo(Guid.Empty, new Uri(oSession.fullUrl));
                    RequestInfo oldReq = GetRequestByUrlKey(req.UrlKey);
                    if (oldReq != null)
                    {
                        string newReqUrl = oSession.oResponse.headers["location"];
                        Guid browserId = oldReq.BrowserId;
                        DeleteRequest(browserId);
                        SaveRequest(browserId, new Uri(new Uri(oSession.fullUrl), newReqUrl));
                    }
                }
            }
        }

        private static void FiddlerApplication_BeforeRequest(Session oSession)
        {
            if (oSession.LocalProcessID == CurrentProcessID)
            {
                RequestInfo req = new RequestInfo(Guid.Empty, new Uri(oSession.fullUrl));
                RequestInfo oldReq = GetRequestByUrlKey(req.UrlKey);
                // No recorded navigation shares this host's key, so the request is aborted, for
                // example a script on another domain.
                if (oldReq == null)
                {
                    oSession.Abort();
                    lock (_lockObj)
                    {
                        AbortedSessions.Add(oSession);
                    }
                }
                else
                {
                    lock (_lockObj)
                    {
                        AllowedSessions.Add(oSession);
                    }
                }
            }
        }

        internal static void AppCleanup()
        {
            // Clears WinINET cached files and cookies, then detaches the proxy from the system
            // settings.
            WinINETCache.ClearCacheItems(true, true);
            FiddlerApplication.oProxy.Detach();
        }

        public static void SaveRequest(Guid browserId, Uri uri)
        {
            // URIs with no usable host and the unknownprotocol.htm and navcancl.htm error pages
            // are not recorded, so they do not become allowed targets.
            if (uri.HostNameType != UriHostNameType.Unknown && !string.IsNullOrWhiteSpace(uri.Host))
            {
                string requestedUrl = uri.AbsoluteUri.ToLower();
                if (!requestedUrl.Contains("unknownprotocol.htm") && !requestedUrl.Contains("navcancl.htm"))
                {
                    // The browser's old entry is dropped first, so each browser keeps at most one;
                    // this also clears both session lists.
                    DeleteRequest(browserId);
                    RequestInfo req = new RequestInfo(browserId, uri);
                    lock (_lockObj)
                    {
                        Requests.Add(req);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the first entry for the browser, if any; the session lists are cleared for all
        /// browsers either way.
        /// </summary>
        internal static void DeleteRequest(Guid browserId)
        {
            lock (_lockObj)
            {
                RequestInfo req = Requests.Where(x => x.BrowserId == browserId).FirstOrDefault();
                if (req != null)
                {
                    Requests.Remove(req);
                }
                AbortedSessions.Clear();
                AllowedSessions.Clear();
            }
        }

        internal static RequestInfo GetRequestByUrlKey(string urlKey)
        {
            lock (_lockObj)
            {
                return Requests.Where(x => string.Compare(x.UrlKey, urlKey, true) == 0).FirstOrDefault();
            }
        }
    }
    public class RequestInfo
    {
        public Guid BrowserId { get; private set; }
        public string UrlKey { get; private set; }
        public int SegmentsToCheck { get; private set; }
        public string[] Segments { get; private set; }
        public string Host { get; private set; }
        public Uri RequestUri { get; set; }

        public RequestInfo(Guid browserId, Uri uri)
        {
            RequestUri = uri;
            BrowserId = browserId;
            Host = uri.Host.ToLower();
            SegmentsToCheck = 2;
            Segments = Host.Split('.');
            if (Segments.Length == 1)
            {
                SegmentsToCheck = Segments.Length;
            }
            else if (Segments.Length > 2)
            {
                string code = Segments[Segments.Length - 1].ToUpper();
                if (Constants.CountryCodes.Contains(code))
                {
                    SegmentsToCheck = 3;
                }
            }
            StringBuilder builder = new StringBuilder();
            for (int i = Segments.Length - SegmentsToCheck; i < Segments.Length; i++)
            {
                builder.Append(Segments[i]);
            }
            UrlKey = builder.ToString();
        }
    }
}
