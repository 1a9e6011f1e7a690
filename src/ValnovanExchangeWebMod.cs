/*
 * Adapts the web module for Exchange: health mailboxes are whitelisted, redirects use the
 * /valnovan path, and the machine configuration is created lazily from the default key path.
 */
using System;
using System.Web;
using Microsoft.Web.Administration;

namespace Valnovan
{
	public class ValnovanExchangeWebMod : ValnovanWebHttpMod
	{
		/// <summary>
		/// Static and shared across instances; if InitializeOnce has not run, the whitelist check
		/// throws and the catch turns that into false.
		/// </summary>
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
				log.AppendLine("Caught exception while testing whether user is an Exchange 2013 health mailbox: " + ex);
			}

			return false;
		}

		protected override void GetRedirectToValnovanUrl(HttpContext context, string username, out string requestPath, out string requestFileNodeName, out string queryString)
		{
			base.GetRedirectToValnovanUrl(context, username, out requestPath, out requestFileNodeName, out queryString);
			// Keeps the base file name and query string but always uses /valnovan as the path.
			requestPath = "/valnovan";
		}
        public override MachineConfiguration config {
            get
            {
                // Locking makes the null check and creation one step, so concurrent requests on
                // this instance build a single configuration.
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
