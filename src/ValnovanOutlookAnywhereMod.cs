using System.Web;
using Microsoft.Web.Administration;

namespace Valnovan
{
	public class ValnovanOutlookAnywhereMod : ValnovanExchangeAutoPushMod
	{
		/// <summary>
		/// This class never changes the flag, so requests without a session id fall back to the
		/// IP-address manager.
		/// </summary>
		private static bool _allowLegacyUsers = true;
		internal static UsersBySessionId _outlook2010Users;

		protected override void InitializeOnce(HttpApplication application, LogBuilder warnings)
		{
			base.InitializeOnce(application, warnings);

			_outlook2010Users = new UsersBySessionId("OutlookSession", ValnovanBaseHttpMod._client);
		}

		internal override UserSessionManager GetUserManager(HttpContext context)
		{
			// If we find the Outlook 2010 session id, then use the Outlook 2010 manager. Otherwise, use the legacy manager.
			try	{
				// The result is discarded; the call only tests whether the request carries a
				// usable OutlookSession id.
				_outlook2010Users.GetSessionId(context);
				return _outlook2010Users;
			}
			catch {
				if (_allowLegacyUsers) {
					return _usersByIpAddress;
				}
				throw;
			}
		}
	}
}
