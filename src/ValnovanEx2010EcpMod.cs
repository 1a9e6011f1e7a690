/*
 * Runs the inherited post-authorize handling from the AuthenticateRequest event instead, once a
 * user identity exists.
 */
using System;
using System.Web;

namespace Valnovan
{
	public class ValnovanEx2010EcpMod : ValnovanExchangeWebMod
	{
		protected override void InitializeApplicationEventHandlers(HttpApplication application)
		{
			application.AuthenticateRequest += new EventHandler(Application_AuthenticateRequest);
		}

		private void Application_AuthenticateRequest(object source, EventArgs args)
		{
			HttpContext context = HttpContext.Current;

			// Requests with no user or identity yet are left alone.
			if (context.User == null || context.User.Identity == null) {
				return;
			}

			Application_PostAuthorizeRequest(source, args);
		}
	}
}
