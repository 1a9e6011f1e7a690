// Stand-in for the Valnovan service, the sign-in service that the Host setting names. It serves
// HTTPS on loopback (Mono's HttpListener, with the certificate example/cert.sh installs for the
// port), checks each request's signature with the ikey and skey it is given, and answers
// GET /auth/v2/ping, POST /auth/v2/preauth and POST /auth/v2/auth from a users file.
// Usage: mono ValnovanService.exe PORT IKEY SKEY USERSFILE
// Users file: one user a line, "name preauth-result push-answer [seconds-the-push-takes]";
// a user not in the file is "enroll".
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace Valnovan.Service
{
    public static class Program
    {
        private static string _ikey;
        private static string _skey;
        private static string _usersFile;

        public static void Main(string[] args)
        {
            _ikey = args[1];
            _skey = args[2];
            _usersFile = args[3];

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(String.Format("https://localhost:{0}/", args[0]));
            listener.Start();
            Console.WriteLine("Valnovan service stand-in listening on https://localhost:{0}/", args[0]);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(delegate { Serve(context); });
            }
        }

        private static void Serve(HttpListenerContext context)
        {
            int status = 200;
            object reply;
            try
            {
                NameValueCollection parameters = ReadParameters(context.Request);
                if (!IsSigned(context.Request, parameters))
                {
                    status = 401;
                    reply = Fail(40103, "Invalid signature in request credentials");
                }
                else
                {
                    reply = Answer(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath, parameters, ref status);
                }
                Console.WriteLine("{0} {1} {2} -> {3}", context.Request.HttpMethod, context.Request.Url.AbsolutePath, Canonicalize(parameters), status);
            }
            catch (Exception e)
            {
                status = 500;
                reply = Fail(50000, e.Message);
                Console.WriteLine(e);
            }

            byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(reply));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private static object Answer(string call, NameValueCollection parameters, ref int status)
        {
            if (call == "GET /auth/v2/ping")
                return Ok(new Dictionary<string, object> { { "time", (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds } });

            string[] user = FindUser(parameters["username"]);
            if (call == "POST /auth/v2/preauth")
            {
                string result = (user == null) ? "enroll" : user[1];
                return Ok(new Dictionary<string, object> { { "result", result }, { "status_msg", "preauth " + result } });
            }
            if (call == "POST /auth/v2/auth")
            {
                if (user == null)
                {
                    status = 400;
                    return Fail(40002, "Invalid request parameters: username");
                }
                if (user.Length > 3)
                    Thread.Sleep(TimeSpan.FromSeconds(Double.Parse(user[3])));
                string result = user[2] == "allow" ? "allow" : "deny";
                return Ok(new Dictionary<string, object> { { "result", result }, { "status", result }, { "status_msg", "push " + result } });
            }

            status = 404;
            return Fail(40401, "Resource not found");
        }

        private static string[] FindUser(string username)
        {
            return File.ReadAllLines(_usersFile)
                .Select(line => line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .FirstOrDefault(fields => fields.Length >= 3 && fields[0] == username);
        }

        private static NameValueCollection ReadParameters(HttpListenerRequest request)
        {
            if (request.HttpMethod == "GET")
                return HttpUtility.ParseQueryString(request.Url.Query);
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return HttpUtility.ParseQueryString(reader.ReadToEnd());
            }
        }

        private static bool IsSigned(HttpListenerRequest request, NameValueCollection parameters)
        {
            string authorization = request.Headers["Authorization"];
            if (authorization == null || !authorization.StartsWith("Basic "))
                return false;
            string[] credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(new char[] { ':' }, 2);
            if (credentials.Length != 2 || credentials[0] != _ikey)
                return false;

            string signed = String.Join("\n", new string[] {
                request.Headers["Date"], request.HttpMethod, request.Headers["Host"].ToLowerInvariant(),
                request.Url.AbsolutePath, Canonicalize(parameters) });
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes(_skey)))
            {
                string expected = String.Concat(hmac.ComputeHash(Encoding.UTF8.GetBytes(signed)).Select(b => b.ToString("x2")));
                return expected == credentials[1];
            }
        }

        private static string Canonicalize(NameValueCollection parameters)
        {
            return String.Join("&", parameters.AllKeys.OrderBy(key => key, StringComparer.Ordinal)
                .Select(key => Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(parameters[key])));
        }

        private static object Ok(object response)
        {
            return new Dictionary<string, object> { { "stat", "OK" }, { "response", response } };
        }

        private static object Fail(int code, string message)
        {
            return new Dictionary<string, object> { { "stat", "FAIL" }, { "code", code }, { "message", message } };
        }
    }
}
