using System;
using System.Web;
using Microsoft.Web.Administration;

namespace Valnovan
{
	public class ValnovanOwaMod : ValnovanExchangeWebMod
	{
		/// <summary>
		/// Both comparisons are case-sensitive, so /Auth/ or /AUTH.OWA still require the second
		/// factor.
		/// </summary>
		protected override bool IsRequestedResourceWhitelisted(HttpContext context, LogBuilder log)
		{
			string requestRelativePath = GetRequestedResourceRelativeToApplication(context);
			if (requestRelativePath.StartsWith("/auth/")) {
				// Requests for the AddIns.bin file (and maybe other files) prior to successful authentication
				// will fail unless we don't require authentication for pages in the /auth/ directory.
				return true;
			}
			if (requestRelativePath == "/auth.owa") {
				// Whitelist the auth.owa file so that it will load the current login page correctly.
				// This may cause some problems if a user logs in and doesn't notice the Valnovan prompt and
				// accidentally navigates to the auth.owa file, but this shouldn't be a common situation.
				return true;
			}
			return false;
		}

		protected override bool ShouldRequestedResourceLogOff(HttpContext context, LogBuilder log)
		{
			// Only this exact, case-sensitive path triggers a log-off.
			return (GetRequestedResourceRelativeToApplication(context) == "/auth/logoff.aspx");
		}

		protected override void GetRedirectToValnovanUrl(HttpContext context, string username, out string requestPath, out string requestFileNodeName, out string queryString)
		{
			base.GetRedirectToValnovanUrl(context, username, out requestPath, out requestFileNodeName, out queryString);
			// Replaces the base path with /valnovan and keeps the base file name and query string.
			requestPath = "/valnovan";
		}

		public override MachineConfiguration config {
            get
            {
                // The configuration is built lazily once. The lock stops concurrent first requests
                // from each building one.
                lock (this)
                {
                    if (_config == null)
                        _config = new MachineConfiguration(DefaultConfigKeyPath);
                }
                return _config;
            }
        }
	}
}
