namespace MeetingPlanner.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// The example site, started from the build on a loopback port of its own; what TraceProvider writes goes to Errors.
    /// </summary>
    public sealed class ExampleHost : IDisposable
    {
        private readonly Process _Process;
        private readonly StringBuilder _Errors = new StringBuilder();

        public ExampleHost()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            ProcessStartInfo start = new ProcessStartInfo("mono", "MeetingPlanner.Example.exe " + port + " site")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.EnvironmentVariables["LANG"] = "C";
            _Process = Process.Start(start);
            _Process.ErrorDataReceived += (sender, e) => { lock (_Errors) _Errors.AppendLine(e.Data); };
            _Process.BeginErrorReadLine();
            _Process.StandardOutput.ReadLine();
        }

        public string Url { get; private set; }

        public string Errors
        {
            get { lock (_Errors) return _Errors.ToString(); }
        }

        public string Probe(string query)
        {
            return WebUtility.HtmlDecode(new Browser(this, "probe.aspx?" + query).Get().Trim());
        }

        public void Dispose()
        {
            _Process.Kill();
        }
    }

    /// <summary>
    /// A user's browser on one page of the example site: it loads the page and posts its form back.
    /// </summary>
    public sealed class Browser
    {
        private static readonly HttpClient _Client = new HttpClient();
        private readonly string _Url;

        public Browser(ExampleHost host, string page)
        {
            _Url = host.Url + page;
        }

        public string Html { get; private set; }

        public HttpStatusCode Status { get; private set; }

        /// <summary>
        /// The rows of the grids on the page, each as its cells' text joined by "|".
        /// </summary>
        public List<string> GridRows
        {
            get
            {
                return Regex.Matches(Html, "<table[^>]*rules=\"all\".*?</table>", RegexOptions.Singleline).Cast<Match>()
                    .SelectMany(grid => Regex.Matches(grid.Value, "<tr>\\s*<td>(.*?)</td>\\s*</tr>", RegexOptions.Singleline).Cast<Match>())
                    .Select(row => WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(row.Groups[1].Value, "</td>\\s*<td>", "|"), "<[^>]*>", string.Empty)))
                    .ToList();
            }
        }

        public string Get()
        {
            return Send(new HttpRequestMessage(HttpMethod.Get, _Url));
        }

        /// <summary>
        /// Posts the form as it stands, with these fields (name, value, ...) changed: a picked option, a clicked button.
        /// </summary>
        public string Post(params string[] changes)
        {
            Dictionary<string, string> fields = Fields();
            for (int i = 0; i < changes.Length; i += 2)
            {
                fields[changes[i]] = changes[i + 1];
            }
            return Send(new HttpRequestMessage(HttpMethod.Post, _Url) { Content = new FormUrlEncodedContent(fields) });
        }

        /// <summary>
        /// Clicks the link that posts back this argument, such as a grid's Delete$2.
        /// </summary>
        public string PostBack(string argument)
        {
            Match link = Regex.Match(Html, @"__doPostBack\((?:'|&#39;)([^'&]+)(?:'|&#39;),(?:'|&#39;)" + Regex.Escape(argument));
            return Post("__EVENTTARGET", link.Groups[1].Value, "__EVENTARGUMENT", argument);
        }

        /// <summary>
        /// What the form posts for a field: an input's value, or a list's selected option, else its first.
        /// </summary>
        public string Field(string name)
        {
            string value;
            return Fields().TryGetValue(name, out value) ? value : null;
        }

        private Dictionary<string, string> Fields()
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            foreach (Match input in Regex.Matches(Html, "<input([^>]*)>"))
            {
                Dictionary<string, string> attributes = Attributes(input.Groups[1].Value);
                string type;
                if (attributes.ContainsKey("name") && !(attributes.TryGetValue("type", out type) && type == "submit"))
                {
                    fields[attributes["name"]] = attributes.ContainsKey("value") ? attributes["value"] : string.Empty;
                }
            }
            foreach (Match select in Regex.Matches(Html, "<select([^>]*)>(.*?)</select>", RegexOptions.Singleline))
            {
                List<Dictionary<string, string>> options = Regex.Matches(select.Groups[2].Value, "<option([^>]*)>").Cast<Match>()
                    .Select(option => Attributes(option.Groups[1].Value)).ToList();
                Dictionary<string, string> chosen = options.FirstOrDefault(option => option.ContainsKey("selected")) ?? options.First();
                fields[Attributes(select.Groups[1].Value)["name"]] = chosen["value"];
            }
            return fields;
        }

        private static Dictionary<string, string> Attributes(string tag)
        {
            Dictionary<string, string> attributes = new Dictionary<string, string>();
            foreach (Match attribute in Regex.Matches(tag, "([\\w-]+)=\"([^\"]*)\""))
            {
                attributes[attribute.Groups[1].Value] = WebUtility.HtmlDecode(attribute.Groups[2].Value);
            }
            return attributes;
        }

        private string Send(HttpRequestMessage request)
        {
            HttpResponseMessage response = _Client.SendAsync(request).Result;
            Status = response.StatusCode;
            Html = response.Content.ReadAsStringAsync().Result;
            return Html;
        }
    }
}
