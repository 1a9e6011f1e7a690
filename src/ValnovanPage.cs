/*
 * Serves the page that a web module redirects to. It carries a "params" value signed with the akey
 * from machine configuration. The page verifies that value, reads the username, dest and
 * timeOffset from it, asks the service to authenticate the user, sets the cookie and redirects to
 * dest. Any exception along the way is logged as an error and the page answers 403 with an empty
 * body.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Reflection;
using System.Web;

namespace Valnovan
{
    /// <summary>
    /// The page valnovan.aspx that the web modules redirect to: runs the second factor for the user
    /// named in the signed params, sets the cookie and sends the user back to dest.
    /// </summary>
    public class ValnovanPage : System.Web.UI.Page
    {
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            LogBuilder log = new LogBuilder();
            try
            {
                // Configuration is read again on every request, so changes to the debug, fail-open
                // and insecure-host settings apply without a restart.
                MachineConfiguration config = new MachineConfiguration(ValnovanBaseHttpMod.DefaultConfigKeyPath);
                Util.debugLogging = config.DebugLoggingEnabled;
                ValnovanCookieEncoder encoder = new ValnovanCookieEncoder(config.AKeyBytes);

                // The params were signed by the module that redirected here, with the same akey.
                string paramsCookie = Request.QueryString["params"];
                if (String.IsNullOrEmpty(paramsCookie))
                {
                    throw new Exception("No params");
                }
                // Verification happens before any field is read; a params value that fails it
                // never supplies a username or dest.
                NameValueCollection parameters = HttpUtility.ParseQueryString(encoder.VerifyCookie("params", paramsCookie, log));
                string username = parameters["username"];
                string dest = parameters["dest"];
                // A missing timeOffset converts to 0, while a non-numeric one throws and the
                // request ends in the 403 path.
                Util.TimeOffset = Convert.ToInt64(parameters["timeOffset"]);
                log.AppendLine(String.Format("valnovan.aspx: second factor for '{0}', then back to '{1}'", username, dest));

                ValnovanApiClient client = new ValnovanApiClient(typeof(ValnovanPage).Name, Assembly.GetExecutingAssembly().GetName().Version.ToString(), ValnovanBaseHttpMod.DefaultConfigKeyPath);
                // Authentication comes before the cookie, so an exception from it skips SetCookie
                // and the redirect.
                client.AuthenticateUser(username, Util.GetIpAddressFromContext(Context), log, config.FailOpen);

                ValnovanBakery bakery = new ValnovanBakery(encoder);
                bakery.permitInsecureConnectionFromTrustedHost = config.enableInsecureRequests;
                bakery.insecureConnectionTrustedHosts = config.insecureConnectionTrustedHosts;
                bakery.SetCookie(Context, username);

                ValnovanBaseHttpMod.LogEvent(log, EventLogEntryType.Information);
                // Passing false does not abort the thread; CompleteRequest below ends the pipeline
                // instead, on both the success and the error path.
                Response.Redirect(dest, false);
            }
            catch (Exception exception)
            {
                log.AppendLine(String.Format("valnovan.aspx refused the request: {0}", exception));
                ValnovanBaseHttpMod.LogEvent(log, EventLogEntryType.Error);
                // Discards any buffered output so that the 403 carries no partial page.
                Response.Clear();
                Response.StatusCode = 403;
            }
            Context.ApplicationInstance.CompleteRequest();
        }
    }
}
