using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Valnovan.Tests
{
    /// <summary>
    /// The example host as example/start.sh starts it, on its own ports, stopped on Dispose.
    /// </summary>
    public class ExampleHost : IDisposable
    {
        /// <summary>
        /// Found once, by walking up from the test binaries to the folder that holds Valnovan.slnx.
        /// </summary>
        public static readonly string Root = FindRoot();

        private readonly int _basePort;

        public ExampleHost(int basePort, params string[] settings)
        {
            _basePort = basePort;
            Run("example/start.sh", settings);
        }

        public void Dispose()
        {
            Run("example/stop.sh");
        }

        private void Run(string script, params string[] settings)
        {
            // Each script gets the base port as its only argument and runs without a shell so its
            // output can be captured.
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(Root, script), _basePort.ToString())
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (string setting in settings)
                start.EnvironmentVariables[setting.Split('=')[0]] = setting.Split('=')[1];
            using (Process process = Process.Start(start))
            {
                // Both outputs are kept so that a failing script's messages end up in the
                // exception.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new Exception(script + " failed: " + output);
            }
        }

        public string ServiceLog
        {
            // Read fresh on each access, so counts taken before and after a request include that
            // request's lines.
            get { return File.ReadAllText(Path.Combine(Root, "run", "host-" + _basePort, "service.log")); }
        }

        /// <summary>All the host's event log entries, one text.</summary>
        public string EventLog
        {
            get
            {
                StringBuilder entries = new StringBuilder();
                // Joins every .log file in any subfolder of eventlog, in the order GetFiles
                // returns them.
                foreach (string file in Directory.GetFiles(Path.Combine(Root, "run", "host-" + _basePort, "eventlog"), "*.log", SearchOption.AllDirectories))
                    entries.Append(File.ReadAllText(file));
                return entries.ToString();
            }
        }

        public class Reply
        {
            public int Status;
            public string Location;
            public string SetCookie;
            public string Body;

            /// <summary>The valnovan-sid value the reply sets, null if none or a clearing one.</summary>
            public string Cookie
            {
                get
                {
                    // Takes the first valnovan-sid value up to a semicolon or comma; a clearing
                    // cookie such as "valnovan-sid=;" has no value and gives null.
                    Match match = Regex.Match(SetCookie ?? "", "valnovan-sid=([^;,]+)");
                    return match.Success ? match.Groups[1].Value : null;
                }
            }
        }

        /// <summary>
        /// One request, redirects not followed. Headers are "Name: value"; from binds the client to that
        /// local address.
        /// </summary>
        public Reply Get(string path, string user = null, string cookie = null, bool https = true, string from = null, params string[] headers)
        {
            string url = https ? String.Format("https://localhost:{0}{1}", _basePort, path) : String.Format("http://127.0.0.1:{0}{1}", _basePort + 1, path);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // Redirects are not followed so tests see the 302 and its Location. Keep-alive is off
            // so each request opens its own connection, which the from binding needs.
            request.AllowAutoRedirect = false;
            request.KeepAlive = false;
            request.Timeout = 120000;
            if (user != null)
                request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":password"));
            if (cookie != null)
                request.Headers["Cookie"] = "valnovan-sid=" + cookie;
            foreach (string header in headers)
                request.Headers[header.Split(':')[0]] = header.Split(':')[1].Trim();
            if (from != null)
                request.ServicePoint.BindIPEndPointDelegate = delegate { return new IPEndPoint(IPAddress.Parse(from), 0); };

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                // Error statuses arrive as a WebException whose response becomes the reply; only a
                // failure with no response, such as a refused connection, is rethrown.
                response = (HttpWebResponse)e.Response;
                if (response == null)
                    throw;
            }
            finally
            {
                // The delegate sits on the ServicePoint that later requests to the same endpoint
                // share, so it is cleared after every request.
                request.ServicePoint.BindIPEndPointDelegate = null;
            }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return new Reply
                {
                    Status = (int)response.StatusCode,
                    Location = response.Headers["Location"],
                    SetCookie = response.Headers["Set-Cookie"],
                    Body = reader.ReadToEnd(),
                };
            }
        }

        /// <summary>
        /// Follows a redirect to valnovan.aspx for the user and returns the page's reply.
        /// </summary>
        public Reply PassSecondFactor(string path, string user, bool https = true, params string[] headers)
        {
            Reply redirect = Get(path, user, null, https, null, headers);
            // Throws unless the first request is a 302.
            if (redirect.Status != 302)
                throw new Exception(path + " did not redirect: " + redirect.Status);
            // The Location is resolved against a fixed base only to take its path and query. The
            // follow-up goes to the same scheme and port as the first request, without a cookie.
            return Get(new Uri(new Uri("https://localhost/"), redirect.Location).PathAndQuery, user, null, https, null, headers);
        }

        private static string FindRoot()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs one folder per step, trimming a trailing separator so GetDirectoryName
            // returns the parent. If no folder holds the file, the loop ends when the path runs
            // out and Path.Combine throws.
            while (!File.Exists(Path.Combine(folder, "Valnovan.slnx")))
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            return folder;
        }
    }
}
