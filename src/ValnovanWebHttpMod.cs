using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Valnovan;
using System.Web;

namespace Valnovan
{
    /// <summary>
    /// Acts as an HttpModule for IIS, using the new Valnovan Web SDK.
    /// </summary>
    // The redirect to valnovan.aspx carries the original url ("dest"),
    //  so the user bounces back to it after authenticating.
    //  See GetRedirectToValnovanUrl.
    public abstract class ValnovanWebHttpMod: ValnovanBaseHttpMod
    {
        /// <summary>
        /// Shared by all module instances and created once in InitializeOnce.
        /// </summary>
        protected static ValnovanBakery _bakery;

        protected override void InitializeOnce(HttpApplication application, LogBuilder warnings)
        {
            // Perform one time initialization in the base class (logging, reading config, etc).
            base.InitializeOnce(application, warnings);

            // The base class must run first, because the bakery uses the cookie encoder it
            // creates.
            _bakery = new ValnovanBakery(ValnovanBaseHttpMod._cookieEncoder);
            _bakery.permitInsecureConnectionFromTrustedHost = this.config.enableInsecureRequests;
            _bakery.insecureConnectionTrustedHosts = this.config.insecureConnectionTrustedHosts;
        }

        #region Integration with ValnovanBaseHttpMod

        protected override bool IsValnovanAuthenticatedRequest(HttpContext context, string username, LogBuilder log)
        {
            if (_bakery.VerifyRequest(context, username, log))
            {
                // The cookie is reissued on each verified request, which renews its expiry.
                _bakery.SetCookie(context, username);
                return true;
            }

            return false;
        }

        protected override bool ValnovanAuthenticateRequest(HttpContext context, string username, LogBuilder log)
        {
            try
            {
                UpdateValnovanTime(log);
            }
            catch (FailOpenException)
            {
                // The user is let through and gets a cookie, so later requests skip Valnovan until it
                // expires.
                _bakery.SetCookie(context, username);
                log.AppendLine("Timeout or network error on all attempts to connect to Valnovan; failing open");
                return true;
            }

            // Now that we know the user is actually authenticating with IIS, it's time to ping Valnovan.
            string preAuthResult =
                ValnovanBaseHttpMod._client.PreAuthenticateUser(username, /* ip address */ "0.0.0.0", log, this.config.FailOpen);
            // A "deny" result also redirects to valnovan.aspx, the same as an unrecognized result.
            if (preAuthResult == "deny")
            {
                // Nothing to do here.
            }

            else if (preAuthResult == "allow")
            {
                log.AppendLine("User bypassing secondary authentication");
                _bakery.SetCookie(context, username);
                return true;
            }

            log.AppendLine("Authentication failed; redirecting to valnovan.aspx");
            string requestPath, requestFileNodeName, redirectPath, queryString;
            // requestPath already ends in "valnovan". AppendTrailingSlash turns it into "/app/valnovan/", so
            // redirectPath is "/app/valnovan/valnovan.aspx".
            GetRedirectToValnovanUrl(context, username, out requestPath, out requestFileNodeName, out queryString);

            redirectPath = string.Format("{0}{1}", VirtualPathUtility.AppendTrailingSlash(requestPath), requestFileNodeName);
            string entireAddress = string.Format("{0}?{1}", redirectPath, queryString);


            // valnovan.aspx itself is not redirected, which would otherwise loop. It runs and returns
            // false so the page can be served.
            if (!context.Request.Url.AbsolutePath.Equals(redirectPath, StringComparison.CurrentCultureIgnoreCase))
            {

                // Redirect without ending the response; complete the request instead.
                context.Response.Redirect(entireAddress, false);
                // Redirect with false followed by CompleteRequest avoids the ThreadAbortException
                // that Response.End would raise.
                context.ApplicationInstance.CompleteRequest();
            }

            return false;
        }


        protected override void OnLogoffAction(HttpContext context, LogBuilder log)
        {
            // Logoff only clears the cookie. The next protected request goes through the second
            // factor again.
            _bakery.ClearCookie(context);
        }
        #endregion


        /// <summary>
        /// Builds the parts of the URL to valnovan.aspx under the application path.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="username">The username.</param>
        /// <param name="requestPath">Path of the valnovan folder.</param>
        /// <param name="requestFileNodeName">Name of the page.</param>
        /// <param name="queryString">Query string carrying the signed parameters.</param>
        protected virtual void GetRedirectToValnovanUrl(HttpContext context, string username,
            out string requestPath, out string requestFileNodeName, out string queryString)
        {
            if (string.IsNullOrEmpty(username))
                throw new Exception("No user");

            // The values are canonicalized before signing so valnovan.aspx can rebuild the same string
            // to verify it.
            string paramsStr =
                ValnovanApi.CanonicalizeParams(new Dictionary<string, string> {
                {"username", username }
                , { "timeOffset", Convert.ToString(Util.TimeOffset) }
                , { "dest", context.Request.RawUrl }
            });

            // The params are signed with the same key and expire after one hour, so a redirect
            // link older than that is rejected.
            string paramsCookie = ValnovanBaseHttpMod._cookieEncoder.FormatCookieValue("params", paramsStr, DateTime.UtcNow.AddHours(1));

            requestPath = VirtualPathUtility.AppendTrailingSlash(HttpContext.Current.Request.ApplicationPath);
            requestPath += "valnovan";

            // URL-encoding is needed because base64 can contain '+', '/' and '='.
            queryString = "params=" + HttpUtility.UrlEncode(paramsCookie);
            requestFileNodeName = "valnovan.aspx";
        }
    }


}
