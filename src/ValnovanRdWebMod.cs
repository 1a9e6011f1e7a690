/*
 * Adapts the web module to the Remote Desktop Web Access site. It has its own registry key, a set
 * of pages and images reachable without authentication, a log-off page, and a redirect target
 * beside the application. Settings load on first use.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Security.Principal;
using System.Web;
using Microsoft.Web.Administration;

namespace Valnovan
{
	public class ValnovanRdWebMod : ValnovanWebHttpMod
	{
		public const string RdConfigKeyPath = "SOFTWARE\\Valnovan Security\\ValnovanRdweb";

		protected override void InitializeOnce(HttpApplication application, LogBuilder warnings)
		{
			base.InitializeOnce(application, warnings);

			//
			// For some reason, .NET insists that the session cookie is accessible to Flash, even though RdWeb is a Silverlight app. In any case,
			// we'll turn off HttpOnly here since it is needed.
			//
			ValnovanWebHttpMod._bakery.UseHttpOnly = false;
		}

		protected override bool IsRequestedResourceWhitelisted(HttpContext context, LogBuilder log)
		{
			// Exact matches are case-sensitive and are compared to the path relative to the
			// application.
			var whitelist_exact = new string[] {
				"/renderscripts.js",
				"/images/logo_01.png",
				"/images/logo_02.png",
				"/images/bar_03.jpg",
				"/images/WS_h_c.png",
				"/images/mslogo_black.png",
				"/images/bottom_right.png",
				"/images/bottom_mid.png",
				"/images/bottom_left.png",
				"/images/right_mid.png",
				"/images/left_mid.png",
				"/images/top_right.png",
				"/images/top_mid.png",
				"/images/top_left.png",
				"/images/banner_02.jpg",
				"/images/banner_01.jpg",
				"/images/bg_globe_01.jpg",
			};
			// Each pattern allows exactly one path segment of letters, hyphens and underscores,
			// and matching is case-sensitive: "/en-US/login.aspx" passes, but
			// "/en-US/x/login.aspx" and "/en-US/Login.aspx" do not.
			var whitelist_regex = new string[] {
				// login page
				@"\A/[-_a-zA-Z]+/login\.aspx\z",
				// silverlight
				@"\A/[-_a-zA-Z]+/tswa\.css\z",
			};

			string requestedResource = ValnovanBaseHttpMod.GetRequestedResourceRelativeToApplication(context);

			if (whitelist_exact.Contains(requestedResource))
			{
				return true;
			}

			foreach (var pattern in whitelist_regex)
			{
				if (Regex.IsMatch(requestedResource, pattern))
				{
					return true;
				}
			}

			return false;
		}

		protected override bool ShouldRequestedResourceLogOff(HttpContext context, LogBuilder log)
		{
			// Uses the same one-segment, case-sensitive shape as the login pattern.
			return Regex.IsMatch(ValnovanBaseHttpMod.GetRequestedResourceRelativeToApplication(context), @"\A/[-_a-zA-Z]+/LogOff\.aspx\z");
		}

		protected override void GetRedirectToValnovanUrl(HttpContext context, string username, out string requestPath, out string requestFileNodeName, out string queryString)
		{
			base.GetRedirectToValnovanUrl(context, username, out requestPath, out requestFileNodeName, out queryString);

			// Points the redirect at a "valnovan" path beside the application, so an application
			// path of "/RDWeb/Pages" gives "/RDWeb/valnovan".
			requestPath = System.Web.VirtualPathUtility.Combine(System.Web.VirtualPathUtility.GetDirectory(HttpContext.Current.Request.ApplicationPath), "valnovan");
		}

		public override string settingsKeyPath
		{
			get
			{
				return ValnovanRdWebMod.RdConfigKeyPath;
			}
		}

		public override MachineConfiguration config
		{
			get
			{
				// The lock makes concurrent first reads create one configuration per module
				// instance. A constructor exception leaves _config null, so the next read tries
				// again.
				lock (this)
				{
					if (_config == null)
					{
						_config = new MachineConfiguration(ValnovanRdWebMod.RdConfigKeyPath);
					}
				}
				return (_config);
			}
		}
	}
}
