/*
 * Base for session stores that remember which users completed authentication through the API
 * client; subclasses choose how requests map to sessions.
 */
using System.Web;

namespace Valnovan
{
	abstract class UserSessionManager
	{
		protected ValnovanApiClient _client;

		public UserSessionManager(ValnovanApiClient client)
		{
			_client = client;
		}

		public abstract bool IsUserAuthenticated(HttpContext context, string username, LogBuilder log);
		public abstract void AuthenticateUser(HttpContext context, string username, bool failOpen, LogBuilder log);
	}
}
