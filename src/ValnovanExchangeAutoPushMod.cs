/*
 * Whitelists Exchange health mailboxes for the auto-push module, using one checker built at
 * one-time initialization and shared through a static field.
 */
using System;
using System.Web;
using Microsoft.Web.Administration;

namespace Valnovan
{
	public class ValnovanExchangeAutoPushMod : ValnovanAutoPushMod
	{
		private static Valnovan.Exchange.HealthMailboxes _exchangeHealthMailboxes;

		protected override void InitializeOnce(HttpApplication application, LogBuilder warnings)
		{
			base.InitializeOnce(application, warnings);

			_exchangeHealthMailboxes = new Valnovan.Exchange.HealthMailboxes();
		}

		protected override bool IsUserWhitelisted(HttpContext context, string username, LogBuilder log)
		{
			try {
				if (_exchangeHealthMailboxes.IsHealthMailbox(log, username)) {
					return true;
				}
			} catch (System.Exception ex) {
				// A failed check is logged and treated as not whitelisted.
				log.AppendLine("Caught exception while testing whether user is an Exchange 2013 health mailbox: " + ex);
			}

			return false;
		}
	}
}
