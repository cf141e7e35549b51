// The example site: it does SharePoint's part for the web part, on ASP.NET under Mono. An HttpListener on 127.0.0.1
// hands each request to an ASP.NET application over the site's folder that the build lays out.
namespace MeetingPlanner.Example
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Web;
    using System.Web.Hosting;

    public static class Program
    {
        public static void Main(string[] args)
        {
            // The port is the first argument, 8080 when none is given; a value that is not a whole
            // number makes int.Parse throw before anything listens.
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            // The site folder is the second argument or "site" beside the executable, made
            // absolute because it becomes the physical root of the ASP.NET application.
            string site = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site"));
            // This builds a separate application domain rooted at the site folder and returns a
            // proxy to a SiteHost inside it, so the assembly holding SiteHost must be loadable
            // from the site's bin folder.
            SiteHost host = (SiteHost)ApplicationHost.CreateApplicationHost(typeof(SiteHost), "/", site);
            HttpListener listener = new HttpListener();
            // Only the loopback address is bound, so other machines cannot reach the example site.
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Meeting Planner example: http://127.0.0.1:" + port + "/default.aspx");
            // The loop has no exit; the process runs until it is stopped.
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                // Each request runs on the thread pool so a slow page does not hold up the next
                // accept. The context is declared inside the loop, so each delegate captures its
                // own request.
                ThreadPool.QueueUserWorkItem(delegate { Serve(host, context); });
            }
        }

        private static void Serve(SiteHost host, HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            try
            {
                // Only serializable values such as strings and arrays cross into the application's
                // domain, so the posted body is read whole into memory first.
                MemoryStream body = new MemoryStream();
                request.InputStream.CopyTo(body);
                // Headers are flattened into pairs, with the name at an even index and its value
                // after it; Worker reads the same layout.
                string[] headers = new string[request.Headers.Count * 2];
                for (int i = 0; i < request.Headers.Count; i++)
                {
                    headers[2 * i] = request.Headers.GetKey(i);
                    headers[2 * i + 1] = request.Headers.Get(i);
                }
                int status;
                string[] responseHeaders;
                byte[] responseBody;
                // The path is unescaped so "/a%20b.aspx" matches the file "a b.aspx". The query
                // keeps its escaping but loses its leading '?'.
                host.Process(request.HttpMethod, Uri.UnescapeDataString(request.Url.AbsolutePath), request.Url.Query.TrimStart('?'),
                    headers, body.ToArray(), out status, out responseHeaders, out responseBody);
                response.StatusCode = status;
                for (int i = 0; i < responseHeaders.Length; i += 2)
                {
                    // Content-Length is skipped because ContentLength64 below sets it from the
                    // bytes actually sent.
                    if (!string.Equals(responseHeaders[i], "Content-Length", StringComparison.OrdinalIgnoreCase))
                    {
                        response.AddHeader(responseHeaders[i], responseHeaders[i + 1]);
                    }
                }
                response.ContentLength64 = responseBody.Length;
                response.OutputStream.Write(responseBody, 0, responseBody.Length);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                // Any failure, including one inside the application, is logged to standard error
                // and answered with 500 and no body.
                response.StatusCode = 500;
            }
            // Close runs on both paths, sending whatever was set and releasing the connection.
            response.Close();
        }
    }

    /// <summary>
    /// Lives in the ASP.NET application's domain and runs each request there.
    /// </summary>
    public class SiteHost : MarshalByRefObject
    {
        /// <summary>
        /// This runs in the application's domain and returns only when the request has ended.
        /// Response headers come back as the same name and value pairs.
        /// </summary>
        public void Process(string verb, string path, string query, string[] headers, byte[] body,
            out int status, out string[] responseHeaders, out byte[] responseBody)
        {
            Worker worker = new Worker(verb, path, query, headers, body);
            HttpRuntime.ProcessRequest(worker);
            // ProcessRequest can return before the page has finished, so the wait on EndOfRequest
            // is what guarantees complete output. There is no timeout.
            worker.Done.WaitOne();
            status = worker.Status;
            responseHeaders = worker.ResponseHeaders.ToArray();
            responseBody = worker.ResponseBody.ToArray();
        }

        /// <summary>
        /// A null lease keeps the proxy alive for the life of the process; without it, Main's proxy
        /// would stop working once the default remoting lease ran out.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    /// <summary>
    /// One request: its verb, headers and posted body in, its status, headers and body out.
    /// </summary>
    internal class Worker : SimpleWorkerRequest
    {
        internal readonly ManualResetEvent Done = new ManualResetEvent(false);
        internal readonly List<string> ResponseHeaders = new List<string>();
        internal readonly MemoryStream ResponseBody = new MemoryStream();
        /// <summary>
        /// A request that never calls SendStatus answers 200.
        /// </summary>
        internal int Status = 200;
        private readonly string _Path;
        private readonly string _Verb;
        private readonly string[] _Headers;
        private readonly byte[] _Body;

        /// <summary>
        /// The writer is TextWriter.Null because all output arrives through the Send overrides
        /// below.
        /// </summary>
        internal Worker(string verb, string path, string query, string[] headers, byte[] body)
            : base(path.TrimStart('/'), query, TextWriter.Null)
        {
            _Path = path;
            _Verb = verb;
            _Headers = headers;
            _Body = body;
        }

        public override string GetHttpVerbName()
        {
            return _Verb;
        }

        public override string GetUriPath()
        {
            return _Path;
        }

        public override string GetFilePath()
        {
            return _Path;
        }

        /// <summary>
        /// No path info is split off, so "/page.aspx/extra" is taken whole as the file path.
        /// </summary>
        public override string GetPathInfo()
        {
            return string.Empty;
        }

        public override string GetFilePathTranslated()
        {
            // The leading slash is trimmed because Path.Combine returns a rooted second argument
            // alone. For example, "/default.aspx" maps to the site folder plus "default.aspx".
            return Path.Combine(HttpRuntime.AppDomainAppPath, _Path.TrimStart('/'));
        }

        public override string GetKnownRequestHeader(int index)
        {
            // Known headers are looked up by name in the same pair list.
            return GetUnknownRequestHeader(GetKnownRequestHeaderName(index));
        }

        public override string GetUnknownRequestHeader(string name)
        {
            // Matching ignores case, and the first matching name wins; an absent header gives
            // null.
            for (int i = 0; i < _Headers.Length; i += 2)
            {
                if (string.Equals(_Headers[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    return _Headers[i + 1];
                }
            }
            return null;
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            List<string[]> unknown = new List<string[]>();
            for (int i = 0; i < _Headers.Length; i += 2)
            {
                // Headers that have a known index are left out so that none is reported twice.
                if (GetKnownRequestHeaderIndex(_Headers[i]) < 0)
                {
                    unknown.Add(new string[] { _Headers[i], _Headers[i + 1] });
                }
            }
            return unknown.ToArray();
        }

        public override byte[] GetPreloadedEntityBody()
        {
            return _Body;
        }

        /// <summary>
        /// The whole body is handed over at once, so ASP.NET has no need to read more from the
        /// request.
        /// </summary>
        public override bool IsEntireEntityBodyIsPreloaded()
        {
            return true;
        }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            // The status description is dropped; only the code reaches the client.
            Status = statusCode;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            ResponseHeaders.Add(name);
            ResponseHeaders.Add(value);
        }

        public override void SendResponseFromMemory(byte[] data, int length)
        {
            ResponseBody.Write(data, 0, length);
        }

        public override void SendResponseFromMemory(IntPtr data, int length)
        {
            byte[] bytes = new byte[length];
            Marshal.Copy(data, bytes, 0, length);
            SendResponseFromMemory(bytes, length);
        }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (FileStream file = File.OpenRead(filename))
            {
                file.Seek(offset, SeekOrigin.Begin);
                // A negative length means "to end of file". For example, offset 10 in a 100-byte
                // file gives 90 bytes.
                byte[] bytes = new byte[length < 0 ? file.Length - offset : length];
                // Read may return fewer bytes than requested, and only that many are written.
                SendResponseFromMemory(bytes, file.Read(bytes, 0, bytes.Length));
            }
        }

        public override void EndOfRequest()
        {
            // This releases the wait in SiteHost.Process.
            Done.Set();
        }
    }
}
