/*
 * Runs ValnovanApi against an HTTPS HttpListener on loopback that serves one request. Call records
 * what arrived on a background task, answers with a fixed status and body, and returns the record
 * once the client call finishes. The tests cover signing, where POST and GET put parameters,
 * canonical order and escaping, and how FAIL and non-JSON replies become exceptions. Every test
 * binds the same port, so Call closes the listener in a finally block to free the port for the
 * next test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Valnovan.Tests
{
    /// <summary>
    /// ValnovanApi against an HTTPS listener on loopback; its certificate comes from example/cert.sh.
    /// </summary>
    public class ValnovanApiTests
    {
        /// <summary>
        /// Must agree with Host: the client dials Host while the listener binds this port.
        /// </summary>
        private const int Port = 44311;
        private const string Host = "localhost:44311";

        private class Seen
        {
            public string Method, Path, Query, Body, Date, Authorization;
        }

        /// <summary>
        /// The serving task starts before call runs, so GetContext is already waiting. serve.Result
        /// then blocks until the reply is written and rethrows any error raised on the server side.
        /// </summary>
        private static Seen Call(int status, string reply, Action<ValnovanApi> call)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(String.Format("https://localhost:{0}/", Port));
            listener.Start();
            try
            {
                Task<Seen> serve = Task.Run(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    Seen seen = new Seen
                    {
                        Method = context.Request.HttpMethod,
                        Path = context.Request.Url.AbsolutePath,
                        Query = context.Request.Url.Query,
                        Body = new StreamReader(context.Request.InputStream).ReadToEnd(),
                        Date = context.Request.Headers["Date"],
                        Authorization = context.Request.Headers["Authorization"],
                    };
                    byte[] body = Encoding.UTF8.GetBytes(reply);
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                    return seen;
                });
                call(new ValnovanApi("IKEY", "skey-secret", Host, "test"));
                return serve.Result;
            }
            finally
            {
                listener.Close();
            }
        }

        private static string HmacHex(string text)
        {
            // This is the secret the client is built with in Call. The method recomputes the
            // expected signature as lowercase hex, with the dashes that BitConverter inserts
            // removed.
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes("skey-secret")))
            {
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
            }
        }

        [Fact]
        public void PostIsSignedAndReturnsTheResponsePart()
        {
            // A fixed UTC date makes the Date header and the signature deterministic.
            DateTime date = new DateTime(2026, 12, 19, 10, 20, 30, DateTimeKind.Utc);
            Dictionary<string, object> result = null;
            Seen seen = Call(200, "{\"stat\":\"OK\",\"response\":{\"result\":\"allow\",\"n\":3}}", api =>
                result = api.JSONApiCall<Dictionary<string, object>>("POST", "/auth/v2/preauth",
                    new Dictionary<string, string> { { "username", "Ann Smith" }, { "ipaddr", "1.2.3.4" } }, 5000, date));

            Assert.Equal("allow", result["result"]);
            // Comparing with int 3 requires the JSON number to come back boxed as int, not as long
            // or double.
            Assert.Equal(3, result["n"]);
            Assert.Equal("POST", seen.Method);
            // POST sends the canonical parameters as the body, sorted by key, with a space escaped
            // as %20 rather than +.
            Assert.Equal("ipaddr=1.2.3.4&username=Ann%20Smith", seen.Body);
            Assert.Equal("Sat, 19 Dec 2026 10:20:30 GMT", seen.Date);
            // The signed text joins date, method, host, path and parameters with newlines.
            // Authorization is Basic, with the client's first constructor argument as the user and
            // the hex HMAC as the password.
            string expected = HmacHex("Sat, 19 Dec 2026 10:20:30 GMT\nPOST\nlocalhost:44311\n/auth/v2/preauth\nipaddr=1.2.3.4&username=Ann%20Smith");
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("IKEY:" + expected)), seen.Authorization);
        }

        [Fact]
        public void GetCarriesTheParametersInTheQuery()
        {
            Seen seen = Call(200, "{\"stat\":\"OK\",\"response\":{\"time\":1}}", api =>
                api.JSONApiCall<Dictionary<string, object>>("GET", "/auth/v2/ping", new Dictionary<string, string> { { "a", "b" } }, 5000));
            // GET puts the same canonical string in the query and leaves the body empty.
            Assert.Equal("?a=b", seen.Query);
            Assert.Equal("", seen.Body);
        }

        [Fact]
        public void CanonicalParamsAreSortedOrdinallyAndEscapedPerRfc3986()
        {
            string canonical = ValnovanApi.CanonicalizeParams(new Dictionary<string, string> {
                { "b", "x y+z/~é" }, { "B", "*'()!" }, { "a_1", "-._" } });
            // Ordinal order puts B before a_1 before b. The unreserved characters - . _ ~ stay
            // literal, while * ' ( ) ! and the UTF-8 bytes of é are percent-encoded.
            Assert.Equal("B=%2A%27%28%29%21&a_1=-._&b=x%20y%2Bz%2F~%C3%A9", canonical);
        }

        [Fact]
        public void FailReplyThrowsValnovanExceptionWithTheStatus()
        {
            ValnovanException error = null;
            Call(401, "{\"stat\":\"FAIL\",\"code\":40103,\"message\":\"Invalid signature\"}", api =>
                error = Assert.Throws<ValnovanException>(() =>
                    api.JSONApiCall<Dictionary<string, object>>("GET", "/auth/v2/ping", new Dictionary<string, string>(), 5000)));
            // A FAIL reply surfaces as a ValnovanException that carries the HTTP status and the
            // service's message.
            Assert.Equal(401, error.HttpStatus);
            Assert.Contains("Invalid signature", error.Message);
        }

        [Fact]
        public void ReplyThatIsNotJsonThrowsBadResponse()
        {
            BadResponseException error = null;
            Call(502, "<html>Bad gateway</html>", api =>
                error = Assert.Throws<BadResponseException>(() =>
                    api.JSONApiCall<Dictionary<string, object>>("GET", "/auth/v2/ping", new Dictionary<string, string>(), 5000)));
            // A body that is not JSON raises BadResponseException instead, and it still carries
            // the HTTP status.
            Assert.Equal(502, error.HttpStatus);
        }
    }
}
