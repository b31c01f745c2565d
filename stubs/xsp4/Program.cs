/*
 * Stand-in for Debian's xsp4 (mono-xsp4 4.2), which does not start under Mono 6.8: its SSL code
 * needs TLS classes that Mono.Security no longer has. Same command line for plain HTTP:
 * --address A --port N, --applications /vpath:folder[,/vpath:folder...] or --root folder, and
 * --nonstop (without it, Enter stops the server). Each application runs in its own ASP.NET
 * domain; requests come in through HttpListener and go to HttpRuntime there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace Velrania.Stubs.Xsp
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var address = "0.0.0.0";
            var port = 8080;
            var applications = new List<string>();
            var nonstop = false;
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--address": address = args[++i]; break;
                    case "--port": port = int.Parse(args[++i]); break;
                    case "--applications": applications.AddRange(args[++i].Split(',')); break;
                    case "--root": applications.Add("/:" + args[++i]); break;
                    case "--nonstop": nonstop = true; break;
                }
            }
            if (applications.Count == 0)
                applications.Add("/:.");

            var hosts = applications.Select(a => a.Split(new[] { ':' }, 2)).Select(a => new
            {
                VPath = "/" + a[0].Trim('/'),
                Host = (AppHost)ApplicationHost.CreateApplicationHost(typeof(AppHost), "/" + a[0].Trim('/'), Path.GetFullPath(a[1]))
            }).OrderByDescending(a => a.VPath.Length).ToList();

            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://{0}:{1}/", address == "0.0.0.0" ? "*" : address, port));
            listener.Start();
            Console.WriteLine("Listening on address: {0}", address);
            Console.WriteLine("Listening on port: {0}", port);
            foreach (var host in hosts)
                Console.WriteLine("Application {0} ready", host.VPath);

            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (HttpListenerException) { break; }
                    catch (ObjectDisposedException) { break; }
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        var path = context.Request.Url.AbsolutePath;
                        var host = hosts.FirstOrDefault(h => h.VPath == "/" || path.Equals(h.VPath, StringComparison.OrdinalIgnoreCase) || path.StartsWith(h.VPath + "/", StringComparison.OrdinalIgnoreCase));
                        try
                        {
                            if (host == null)
                                context.Response.StatusCode = 404;
                            else
                                host.Host.Process(new Exchange(context));
                        }
                        catch (Exception ex)
                        {
                            Console.Error.WriteLine(ex);
                        }
                        finally
                        {
                            try { context.Response.Close(); } catch { }
                        }
                    });
                }
            }) { IsBackground = true }.Start();

            if (nonstop)
                Thread.Sleep(Timeout.Infinite);
            Console.WriteLine("Hit Return to stop the server.");
            Console.ReadLine();
            listener.Stop();
            return 0;
        }
    }

    // One request and its response, handed across to the application's domain.
    public class Exchange : MarshalByRefObject
    {
        private readonly HttpListenerContext _context;

        public Exchange(HttpListenerContext context)
        {
            _context = context;
        }

        public string Verb { get { return _context.Request.HttpMethod; } }
        public string RawUrl { get { return _context.Request.RawUrl; } }
        public string Protocol { get { return "HTTP/" + _context.Request.ProtocolVersion; } }
        public string RemoteAddress { get { return _context.Request.RemoteEndPoint.Address.ToString(); } }
        public int RemotePort { get { return _context.Request.RemoteEndPoint.Port; } }
        public string LocalAddress { get { return _context.Request.LocalEndPoint.Address.ToString(); } }
        public int LocalPort { get { return _context.Request.LocalEndPoint.Port; } }

        public string[][] Headers
        {
            get { return _context.Request.Headers.AllKeys.Select(k => new[] { k, _context.Request.Headers[k] }).ToArray(); }
        }

        public byte[] ReadBody()
        {
            using (var memory = new MemoryStream())
            {
                _context.Request.InputStream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        public void SendStatus(int status, string description)
        {
            _context.Response.StatusCode = status;
            _context.Response.StatusDescription = description;
        }

        public void SendHeader(string name, string value)
        {
            if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                _context.Response.ContentLength64 = long.Parse(value);
            else if (name.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase))
                _context.Response.Headers.Add(name, value);
            else if (!name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase) && !name.Equals("Connection", StringComparison.OrdinalIgnoreCase))
                _context.Response.Headers[name] = value;
        }

        public void Write(byte[] data, int length)
        {
            _context.Response.OutputStream.Write(data, 0, length);
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    // Lives in the application's domain and runs each request through HttpRuntime.
    public class AppHost : MarshalByRefObject
    {
        public void Process(Exchange exchange)
        {
            var done = new ManualResetEvent(false);
            HttpRuntime.ProcessRequest(new WorkerRequest(exchange, done));
            done.WaitOne();
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    public class WorkerRequest : SimpleWorkerRequest
    {
        private readonly Exchange _exchange;
        private readonly ManualResetEvent _done;
        private readonly string _path;
        private readonly string _query;
        private readonly Dictionary<string, string> _headers;
        private byte[] _body;

        public WorkerRequest(Exchange exchange, ManualResetEvent done)
            : base(Relative(Path(exchange.RawUrl)), Query(exchange.RawUrl), null)
        {
            _exchange = exchange;
            _done = done;
            _path = Path(exchange.RawUrl);
            _query = Query(exchange.RawUrl);
            _headers = exchange.Headers.ToDictionary(h => h[0], h => h[1], StringComparer.OrdinalIgnoreCase);
        }

        private static string Path(string url)
        {
            var q = url.IndexOf('?');
            return HttpUtility.UrlDecode(q < 0 ? url : url.Substring(0, q));
        }

        // The path below the application's virtual path, as SimpleWorkerRequest takes its page.
        private static string Relative(string path)
        {
            var app = HttpRuntime.AppDomainAppVirtualPath.TrimEnd('/');
            return (path.Length >= app.Length ? path.Substring(app.Length) : "").TrimStart('/');
        }

        private static string Query(string url)
        {
            var q = url.IndexOf('?');
            return q < 0 ? "" : url.Substring(q + 1);
        }

        public override string GetHttpVerbName() { return _exchange.Verb; }
        // HTTP/1.0 to HttpRuntime, so it does not chunk a body that HttpListener chunks again.
        public override string GetHttpVersion() { return "HTTP/1.0"; }
        public override string GetUriPath() { return _path; }
        // As xsp4, a path holds no path info unless a file (with an extension) comes before it.
        public override string GetFilePath() { return _path; }
        public override string GetPathInfo() { return ""; }
        public override string GetRawUrl() { return _exchange.RawUrl; }
        public override string GetQueryString() { return _query; }
        public override string GetRemoteAddress() { return _exchange.RemoteAddress; }
        public override int GetRemotePort() { return _exchange.RemotePort; }
        public override string GetLocalAddress() { return _exchange.LocalAddress; }
        public override int GetLocalPort() { return _exchange.LocalPort; }
        public override string GetServerName() { return _headers.ContainsKey("Host") ? _headers["Host"].Split(':')[0] : _exchange.LocalAddress; }

        public override string GetKnownRequestHeader(int index)
        {
            string value;
            return _headers.TryGetValue(GetKnownRequestHeaderName(index), out value) ? value : null;
        }

        public override string GetUnknownRequestHeader(string name)
        {
            string value;
            return _headers.TryGetValue(name, out value) ? value : null;
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            return _headers.Where(h => GetKnownRequestHeaderIndex(h.Key) < 0).Select(h => new[] { h.Key, h.Value }).ToArray();
        }

        private byte[] Body
        {
            get { return _body ?? (_body = _exchange.ReadBody()); }
        }

        public override byte[] GetPreloadedEntityBody() { return Body; }
        public override int GetPreloadedEntityBodyLength() { return Body.Length; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override int GetTotalEntityBodyLength() { return Body.Length; }
        public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

        public override void SendStatus(int statusCode, string statusDescription) { _exchange.SendStatus(statusCode, statusDescription); }
        public override void SendKnownResponseHeader(int index, string value) { _exchange.SendHeader(GetKnownResponseHeaderName(index), value); }
        public override void SendUnknownResponseHeader(string name, string value) { _exchange.SendHeader(name, value); }

        public override void SendResponseFromMemory(byte[] data, int length)
        {
            if (length > 0)
                _exchange.Write(data, length);
        }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (var file = File.OpenRead(filename))
            {
                file.Seek(offset, SeekOrigin.Begin);
                var buffer = new byte[length < 0 ? file.Length - offset : length];
                var read = file.Read(buffer, 0, buffer.Length);
                _exchange.Write(buffer, read);
            }
        }

        public override void EndOfRequest()
        {
            _done.Set();
        }
    }
}
