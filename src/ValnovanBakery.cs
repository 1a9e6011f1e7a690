/*
 * Issues, clears and checks the "valnovan-sid" session cookie, whose value ValnovanCookieEncoder
 * builds from the username and an expiry time. SetCookie refuses plain-http requests unless
 * trusted-proxy mode is on and the request passes the proxy checks. VerifyRequest passes the raw
 * Cookie header to the encoder and accepts it only if the cookie names the expected user.
 */
using System;
using System.Web;
using System.Linq;

namespace Valnovan
{
    public class ValnovanBakery
    {
        protected string _cookieName;
        protected TimeSpan _cookieLifetime;
        protected ValnovanCookieEncoder _encoder;

        public static TimeSpan GetDefaultCookieLifetime()
        {
            // The default lifetime is 8 hours.
            return new TimeSpan(8, 0, 0);
        }

        /// <summary>
        /// The key only builds the encoder. The chained constructor already clears the
        /// insecure-connection flag.
        /// </summary>
        public ValnovanBakery(byte[] key) : this(new ValnovanCookieEncoder(key))
        {
            permitInsecureConnectionFromTrustedHost = false;
        }

        /// <summary>
        /// HttpOnly defaults to true, and ValnovanGenericHttpMod may override it from
        /// configuration.
        /// </summary>
        protected bool _httpOnly = true;

        public ValnovanBakery(ValnovanCookieEncoder encoder)
        {
            _encoder = encoder;
            _cookieName = "valnovan-sid";
            _cookieLifetime = GetDefaultCookieLifetime();
            permitInsecureConnectionFromTrustedHost = false;
        }

        public string CookieName
        {
            get
            {
                return _cookieName;
            }
        }

        public TimeSpan CookieLifetime
        {
            get
            {
                return _cookieLifetime;
            }
        }

        public bool UseHttpOnly
        {
            get
            {
                return _httpOnly;
            }
            set
            {
                _httpOnly = value;
            }
        }

        public bool permitInsecureConnectionFromTrustedHost { get; set; }

        /// <summary>
        /// Entries are compared case-insensitively against the direct peer's address and host name.
        /// Null means no host is trusted.
        /// </summary>
        public string[] insecureConnectionTrustedHosts { get; set; }

        /// <summary>
        /// Refusal is signalled by an exception. On success a fresh cookie is issued with the full
        /// lifetime.
        /// </summary>
        public void SetCookie(HttpContext context, string username)
        {
            bool handleAsSecure = false;
            if (!permitInsecureConnectionFromTrustedHost)
            {
                if (!context.Request.IsSecureConnection)
                {
                    throw new Exception("Valnovan authentication cannot accept a cleartext (http) connection");
                }
            }
            else
            {
                // if connection isn't https, check to see if it comes from an allowed host
                    if (!context.Request.IsSecureConnection)
                    {
                        // In trusted-proxy mode, a plain-http request passes only if three things
                        // hold. x-forwarded-proto must equal "https" ignoring case, an
                        // X-Forwarded-For header must be present (its value is not examined), and
                        // the direct peer must be listed in insecureConnectionTrustedHosts.
                        if (String.Compare(context.Request.Headers.Get("x-forwarded-proto"), Uri.UriSchemeHttps, true)==0) 
                        {
                            if (context.Request.Headers.Get("X-forwarded-for") != null)
                            {
                                if (insecureConnectionTrustedHosts != null
                                    && (insecureConnectionTrustedHosts.Contains(context.Request.UserHostAddress, StringComparer.CurrentCultureIgnoreCase)
                                        || insecureConnectionTrustedHosts.Contains(context.Request.UserHostName, StringComparer.CurrentCultureIgnoreCase))) {
                                    handleAsSecure = true;
                                }
                                if (handleAsSecure) {
                                    // treat the request as a secure one
                                } else {
                                    throw new Exception(String.Format("Rejecting cleartext request from untrusted machine {0}", context.Request.UserHostAddress));
                                }
                            } else if (context.Request.Headers.Get("X-forwarded-for") == null)
                            {
                                throw new Exception(String.Format("Rejecting cleartext request from {0} due to lack of x-forwarded-for", context.Request.Url.DnsSafeHost));
                            }
                        } else {
                            throw new Exception(String.Format("Rejecting cleartext request from {0} due to lack of correct x-forwarded-proto", context.Request.Url.DnsSafeHost));
                        }
                    }
            }

            HttpCookie cookie = CreateCookie(username);
            context.Response.SetCookie(cookie);
        }

        public HttpCookie CreateCookie(string username)
        {
            if (String.IsNullOrEmpty(username))
            {
                throw new Exception("No user");
            }

            // The expiry is computed in UTC, so with the default lifetime a cookie made now
            // expires 8 hours from now.
            DateTime expirationTime = DateTime.UtcNow + _cookieLifetime;

            string value = _encoder.FormatCookieValue(_cookieName, username, expirationTime);

            HttpCookie cookie = new HttpCookie(_cookieName, value)
            {
                HttpOnly = _httpOnly,
                Secure = true
            };

            return cookie;
        }

        public void ClearCookie(HttpContext context)
        {
            HttpCookie cookie = new HttpCookie(_cookieName);
            // An expiry in the past, with the same name and flags, makes the browser delete the
            // existing cookie.
            cookie.Expires = new DateTime(1970, 1, 1);
            cookie.HttpOnly = _httpOnly;
            cookie.Secure = true;
            context.Response.SetCookie(cookie);
        }

        public bool VerifyRequest(HttpContext context, string username, LogBuilder log)
        {
            if (String.IsNullOrEmpty(username))
            {
                throw new Exception("No user");
            }

            // The whole raw header is passed on, and the encoder locates _cookieName within it. A
            // header holding only whitespace is treated as no cookies.
            string cookies = context.Request.Headers.Get("Cookie");
            if (!String.IsNullOrEmpty(cookies))
            {
                cookies = cookies.Trim();
            }
            if (String.IsNullOrEmpty(cookies))
            {
                log.AppendLine("No cookies found");
                return false;
            }

            // Null means the cookie is absent or invalid, and the encoder logs the reason.
            string rcvdUsername = _encoder.TryVerifyCookies(_cookieName, cookies, log);
            if (rcvdUsername == null)
            {
                return false;
            }

            // The comparison is ordinal and case-sensitive, so a cookie for "Alice" does not
            // verify a request for "alice".
            if (rcvdUsername != username)
            {
                log.AppendLine(String.Format("Cookie is not valid: Incorrect username - cookie \"{0}\", actual \"{1}\"", rcvdUsername, username));
                return false;
            }

            return true;
        }
    }
}
