/*
 * Remembers authenticated users by the value of a named session cookie, one user per session ID.
 * It follows the same authenticating-then-authenticated flow as the IP-based store. A session ID
 * already held by another username makes the check throw.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Web;

namespace Valnovan
{
	internal class UsersBySessionId : UserSessionManager
	{
		string _cookieName;
		Dictionary<string, UserSession> _authenticatingUsers = new Dictionary<string, UserSession>();
		Dictionary<string, UserSession> _authenticatedUsers = new Dictionary<string, UserSession>();

		public UsersBySessionId(string sessionIdCookieName, ValnovanApiClient client)
			: base(client)
		{
			_cookieName = sessionIdCookieName;
		}

		/// <summary>
		/// Expects the cookie to be present; an empty value throws rather than matching a session.
		/// </summary>
		public string GetSessionId(HttpContext context)
		{
			HttpCookie cookie = context.Request.Cookies[_cookieName];
			string sessionId = cookie.Value;
			if (string.IsNullOrEmpty(sessionId))
			{
				throw (new Exception("Session ID cookie present but value is empty"));
			}
			return (sessionId);
		}

		public override bool IsUserAuthenticated(HttpContext context, string username, LogBuilder log)
		{
			string sessionId = GetSessionId(context);

			lock (_authenticatedUsers)
			{
				UserSession authenticatedUser;
				if (!_authenticatedUsers.TryGetValue(sessionId, out authenticatedUser))
				{
					return (false);
				}

				if (authenticatedUser.Username != username)
				{
					throw (new Exception("Session ID in use by a different user"));
				}

				if (authenticatedUser.IsExpired())
				{
					log.AppendLine(string.Format("Exchange API logon for user '{0}' expired", authenticatedUser.Username));
					_authenticatedUsers.Remove(sessionId);
					return (false);
				}

				authenticatedUser.ExtendExpiration();
				return (true);
			}
		}

		public override void AuthenticateUser(HttpContext context, string username, bool failOpen, LogBuilder log)
		{
			string clientAddress = Util.GetIpAddressFromContext(context);
			string sessionId = GetSessionId(context);

			UserSession userSession = null;
			lock (_authenticatingUsers)
			{
				// Any attempt already running for this session ID throws, whatever username it
				// carries.
				if (_authenticatingUsers.TryGetValue(sessionId, out userSession))
				{
					throw (new AuthenticationInProgressException(userSession));
				}

				userSession = new UserSession(username);
				_authenticatingUsers[sessionId] = userSession;
				// The monitor on the new session stays held until the finally block ends the
				// attempt.
				Monitor.Enter(userSession);
			}

			try
			{
				if (!failOpen)
				{
					_client.AuthenticateUser(username, clientAddress, log);
				}

				lock (_authenticatedUsers)
				{
					// Overwrites any earlier entry for the session ID, including one for another
					// user.
					_authenticatedUsers[sessionId] = userSession;
				}
			}
			finally
			{
				lock (_authenticatingUsers)
				{
					// Removing the pending entry on every path, including a failed API call, lets
					// the next attempt proceed.
					_authenticatingUsers.Remove(sessionId);
				}

				Monitor.Exit(userSession);
			}
		}
	}
}
