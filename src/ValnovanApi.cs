/*
 * Sends signed HTTPS requests to a JSON service and unpacks the replies. JSONApiCall passes the
 * parameters to ApiCall. ApiCall turns them into one canonical string, which it places in the
 * query for GET or in a form body for other methods. It signs that string, together with the date,
 * method, lower-cased host and path, using HMAC-SHA1 keyed by the skey, and sends the ikey with
 * the signature as Basic credentials. ApiCall returns the raw body and HTTP status, and
 * JSONApiCall then requires a "stat" field: on "OK" it converts "response" to T, and on anything
 * else it throws. The canonical string is both sent and signed, so the server must rebuild exactly
 * the same string from what it receives.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Valnovan
{
    /// <summary>
    /// Signed JSON calls to the Valnovan service at https://{host}{path}.
    /// </summary>
    public class ValnovanApi
    {
        /// <summary>
        /// Sent in the clear as the Basic user name in every request.
        /// </summary>
        private string _ikey;
        /// <summary>
        /// Used only as the HMAC key in Sign; it never goes into a request.
        /// </summary>
        private string _skey;
        private string _host;
        private string _userAgent;

        public ValnovanApi(string ikey, string skey, string host, string userAgent)
        {
            _ikey = ikey;
            _skey = skey;
            _host = host;
            _userAgent = userAgent;
        }

        public static string FormatUserAgent(string product)
        {
            return String.Format("{0} (ValnovanApi; {1}; CLR {2})", product, Environment.OSVersion, Environment.Version);
        }

        /// <summary>
        /// Keys sorted ordinally, "key=value" pairs joined by "&amp;", both escaped the RFC 3986 way.
        /// </summary>
        public static string CanonicalizeParams(Dictionary<string, string> parameters)
        {
            // Sorts keys ordinally, so "Z" comes before "a". Example: {"b":"x y","a":"1"} gives
            // "a=1&b=x%20y", with the space written as %20, not "+". An empty dictionary gives "".
            return String.Join("&", parameters.Keys.OrderBy(key => key, StringComparer.Ordinal)
                .Select(key => String.Format("{0}={1}", EscapeRfc3986(key), EscapeRfc3986(parameters[key]))));
        }

        public T JSONApiCall<T>(string method, string path, Dictionary<string, string> parameters, int timeout)
        {
            // Signs with the current UTC time; the other overload lets a caller fix the date that
            // is signed and sent.
            return JSONApiCall<T>(method, path, parameters, timeout, DateTime.UtcNow);
        }

        /// <summary>
        /// Returns the "response" part of an OK reply. A FAIL reply throws ValnovanException with the
        /// HTTP status; a reply that is not such JSON throws BadResponseException.
        /// </summary>
        public T JSONApiCall<T>(string method, string path, Dictionary<string, string> parameters, int timeout, DateTime date)
        {
            int status;
            // ApiCall returns the body for error statuses too, so a FAIL reply sent with a 4xx
            // status still reaches the parsing below.
            string body = ApiCall(method, path, parameters, timeout, date, out status);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> reply;
            try
            {
                // A "null" body gives a null reply and a JSON array throws; both cases, like a
                // missing "stat", become BadResponseException through the catch.
                reply = serializer.Deserialize<Dictionary<string, object>>(body);
                if (reply == null || !reply.ContainsKey("stat"))
                {
                    throw new FormatException("No stat in reply");
                }
            }
            catch (Exception e)
            {
                throw new BadResponseException(status, e);
            }

            // A "stat" that is not a string counts as not OK and ends in ValnovanException below.
            if ((reply["stat"] as string) == "OK")
            {
                try
                {
                    // A missing "response" key throws KeyNotFoundException here, which is reported
                    // as BadResponseException.
                    return serializer.ConvertToType<T>(reply["response"]);
                }
                catch (Exception e)
                {
                    throw new BadResponseException(status, e);
                }
            }

            // Absent fields stay null and format as empty text. Example: status 401, message
            // "Invalid signature", code 40103 gives "Received 401 Invalid signature (40103)".
            object code, message;
            reply.TryGetValue("code", out code);
            reply.TryGetValue("message", out message);
            throw new ValnovanException(status, String.Format("Received {0} {1} ({2})", status, message, code), null);
        }

        private string ApiCall(string method, string path, Dictionary<string, string> parameters, int timeout, DateTime date, out int status)
        {
            string canonicalParams = CanonicalizeParams(parameters);
            string url = String.Format("https://{0}{1}", _host, path);
            // Only GET puts parameters in the URL; other methods carry the same string as the
            // body. The signature covers it either way.
            if (method == "GET" && canonicalParams.Length > 0)
            {
                url += "?" + canonicalParams;
            }

            string dateString = date.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture);
            // Only the host is lower-cased; the path is signed exactly as the caller gives it,
            // unescaped.
            string signature = Sign(String.Join("\n", new string[] { dateString, method, _host.ToLowerInvariant(), path, canonicalParams }));

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.UserAgent = _userAgent;
            request.Accept = "application/json";
            request.Date = date.ToUniversalTime();
            request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_ikey + ":" + signature));
            // A timeout of 0 means no limit; any other value is in milliseconds and also bounds
            // each read and write of the streams.
            request.Timeout = (timeout == 0) ? System.Threading.Timeout.Infinite : timeout;
            request.ReadWriteTimeout = request.Timeout;

            if (method != "GET")
            {
                // The body is exactly the canonical string that was signed.
                byte[] form = Encoding.UTF8.GetBytes(canonicalParams);
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = form.Length;
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(form, 0, form.Length);
                }
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                // A WebException for a non-2xx status carries the response, which is used so its
                // status and body are returned. Failures with no response, such as a timeout, are
                // rethrown.
                response = e.Response as HttpWebResponse;
                if (response == null)
                {
                    throw;
                }
            }

            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                status = (int)response.StatusCode;
                return reader.ReadToEnd();
            }
        }

        private string Sign(string canonicalRequest)
        {
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes(_skey)))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(canonicalRequest));
                // Gives lowercase hex without dashes: 20 hash bytes become 40 characters.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        private static string EscapeRfc3986(string value)
        {
            StringBuilder escaped = new StringBuilder();
            // Works on UTF-8 bytes, so "é" becomes %C3%A9. Bytes of 0x80 and above cast to chars
            // outside the unreserved ASCII set, so they are always escaped as uppercase %XX.
            foreach (byte b in Encoding.UTF8.GetBytes(value))
            {
                char c = (char)b;
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.' || c == '~')
                {
                    escaped.Append(c);
                }
                else
                {
                    escaped.AppendFormat("%{0:X2}", b);
                }
            }
            return escaped.ToString();
        }
    }
}
