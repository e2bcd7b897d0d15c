// Replacement for FiddlerCore, which no registry here serves: a small working HTTP proxy with only the
// members that weber calls. It listens on 127.0.0.1, raises BeforeRequest and AfterSessionComplete for
// each request, sends the request on to its server itself and tunnels a CONNECT without decrypting it.
// DecryptSSL, ChainToUpstreamGateway and MonitorAllConnections have nothing to act on here, and
// WinINETCache has no cache to clear: this machine has no WinINET. The process's
// WebRequest.DefaultWebProxy stands for the system proxy.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fiddler
{
    [Flags]
    public enum FiddlerCoreStartupFlags
    {
        RegisterAsSystemProxy = 1,
        DecryptSSL = 2,
        CaptureLocalhostTraffic = 4,
        ChainToUpstreamGateway = 8,
        MonitorAllConnections = 16
    }

    public delegate void SessionStateHandler(Session oSession);

    public class Session
    {
        public string fullUrl;
        public int responseCode;
        public int LocalProcessID;
        public readonly ServerChatter oResponse = new ServerChatter();
        internal bool aborted;

        public void Abort()
        {
            aborted = true;
        }
    }

    public class ServerChatter
    {
        public readonly WebHeaderCollection headers = new WebHeaderCollection();
    }

    public class Proxy
    {
        private readonly IWebProxy previous = WebRequest.DefaultWebProxy;

        public void Detach()
        {
            WebRequest.DefaultWebProxy = previous;
        }
    }

    public static class WinINETCache
    {
        public static void ClearCacheItems(bool bClearFiles, bool bClearCookies)
        {
        }
    }

    public static class FiddlerApplication
    {
        public static event SessionStateHandler BeforeRequest;
        public static event SessionStateHandler AfterSessionComplete;
        public static Proxy oProxy;
        private static int listenPort;

        public static void Startup(int iListenPort, FiddlerCoreStartupFlags oFlags)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, iListenPort);
            listener.Start();
            listenPort = iListenPort;
            oProxy = new Proxy();
            if (oFlags.HasFlag(FiddlerCoreStartupFlags.RegisterAsSystemProxy))
            {
                WebRequest.DefaultWebProxy = new SystemProxy
                {
                    Address = new Uri("http://127.0.0.1:" + iListenPort),
                    Loopback = oFlags.HasFlag(FiddlerCoreStartupFlags.CaptureLocalhostTraffic)
                };
            }
            Start(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Start(() => Serve(client));
                }
            });
        }

        private static void Start(ThreadStart work)
        {
            new Thread(work) { IsBackground = true }.Start();
        }

        private static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    string[] lines = ReadHead(stream).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    string[] start = lines[0].Split(' ');
                    bool connect = start[0] == "CONNECT";
                    Session session = new Session
                    {
                        fullUrl = connect ? "https://" + start[1] + "/" : start[1],
                        LocalProcessID = OwnerOf((IPEndPoint)client.Client.RemoteEndPoint)
                    };
                    BeforeRequest?.Invoke(session);
                    if (session.aborted)
                    {
                        return;
                    }
                    Uri uri = new Uri(session.fullUrl);
                    using (TcpClient server = new TcpClient(uri.Host, uri.Port))
                    {
                        NetworkStream upstream = server.GetStream();
                        if (connect)
                        {
                            Write(stream, "HTTP/1.1 200 Connection Established\r\n\r\n");
                            Task.WaitAny(stream.CopyToAsync(upstream), upstream.CopyToAsync(stream));
                            return;
                        }
                        StringBuilder request = new StringBuilder(start[0] + " " + uri.PathAndQuery + " " + start[2] + "\r\n");
                        foreach (string line in lines.Skip(1).Where(l => !l.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase) && !l.StartsWith("Proxy-Connection:", StringComparison.OrdinalIgnoreCase)))
                        {
                            request.Append(line + "\r\n");
                        }
                        Write(upstream, request.Append("Connection: close\r\n\r\n").ToString());
                        string length = lines.Where(l => l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)).Select(l => l.Substring(15)).FirstOrDefault();
                        // This stub reads a request body only by its Content-Length, so a chunked
                        // body is not passed on; FiddlerCore reads chunked request bodies as well.
                        byte[] body = new BinaryReader(stream).ReadBytes(length == null ? 0 : int.Parse(length));
                        upstream.Write(body, 0, body.Length);
                        MemoryStream response = new MemoryStream();
                        upstream.CopyTo(response);
                        byte[] bytes = response.ToArray();
                        string[] head = Encoding.ASCII.GetString(bytes).Split(new[] { "\r\n\r\n" }, StringSplitOptions.None)[0].Split(new[] { "\r\n" }, StringSplitOptions.None);
                        session.responseCode = int.Parse(head[0].Split(' ')[1]);
                        foreach (string header in head.Skip(1))
                        {
                            session.oResponse.headers.Add(header);
                        }
                        // This stub raises AfterSessionComplete before the client has the
                        // response. FiddlerCore raises it only once the response has gone back to
                        // the client.
                        AfterSessionComplete?.Invoke(session);
                        // Each client connection carries a single request in this stub and is then
                        // closed. FiddlerCore keeps client connections alive for further requests.
                        Write(stream, head[0] + "\r\nProxy-Connection: close\r\n");
                        stream.Write(bytes, head[0].Length + 2, bytes.Length - head[0].Length - 2);
                    }
                }
            }
            catch (Exception)
            {
                // The client or the server went away: the client's connection closes.
            }
        }

        private static string ReadHead(Stream stream)
        {
            StringBuilder head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    throw new EndOfStreamException();
                }
                head.Append((char)b);
            }
            return head.ToString();
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        // The process that holds the client's end of the connection: /proc/net/tcp gives that socket's
        // inode, and the process whose /proc/PID/fd links to socket:[inode] owns it.
        private static int OwnerOf(IPEndPoint client)
        {
            string link = File.ReadAllLines("/proc/net/tcp").Skip(1)
                .Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(f => f[1].EndsWith(":" + client.Port.ToString("X4")) && f[2].EndsWith(":" + listenPort.ToString("X4")))
                .Select(f => "socket:[" + f[9] + "]").FirstOrDefault();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                try
                {
                    if (int.TryParse(Path.GetFileName(dir), out pid) && Directory.GetFileSystemEntries(dir + "/fd").Any(fd => ReadLink(fd) == link))
                    {
                        return pid;
                    }
                }
                catch (Exception)
                {
                    // The process ended, or its descriptors can't be read.
                }
            }
            return 0;
        }

        [DllImport("libc")]
        private static extern int readlink(string path, byte[] buffer, int size);

        private static string ReadLink(string path)
        {
            byte[] buffer = new byte[64];
            int length = readlink(path, buffer, buffer.Length);
            return length < 0 ? null : Encoding.ASCII.GetString(buffer, 0, length);
        }

        private class SystemProxy : IWebProxy
        {
            public Uri Address;
            public bool Loopback;
            public ICredentials Credentials { get; set; }

            public Uri GetProxy(Uri destination)
            {
                return Address;
            }

            public bool IsBypassed(Uri host)
            {
                return !Loopback && host.IsLoopback;
            }
        }
    }
}
