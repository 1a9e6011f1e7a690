/*
 * Remembers authenticated users per client IP address, allowing several usernames behind one
 * address. A user first sits in the authenticating table while the API call runs, then moves to
 * the authenticated table on success. A second attempt for the same user and address during that
 * time throws AuthenticationInProgressException. Each later check extends the session's expiry, or
 * drops the session once it has expired.
 */
using System.Collections.Generic;
using System.Threading;
using System.Web;

namespace Valnovan
{
	class UsersByIpAddress : UserSessionManager
	{
		Dictionary<string, List<UserSession>> _authenticatingUsers = new Dictionary<string, List<UserSession>>();
		Dictionary<string, List<UserSession>> _authenticatedUsers = new Dictionary<string, List<UserSession>>();

		public UsersByIpAddress(ValnovanApiClient client)
			: base(client)
		{

		}

		public override bool IsUserAuthenticated(HttpContext context, string username, LogBuilder log)
		{
			string clientAddress = Util.GetIpAddressFromContext(context);

			// Locks are taken on the dictionary first and then on the per-address list, the same
			// order AuthenticateUser uses when adding.
			lock (_authenticatedUsers)
			{
				List<UserSession> activeSessions;
				if (!_authenticatedUsers.TryGetValue(clientAddress, out activeSessions))
				{
					return (false);
				}

				lock (activeSessions)
				{
					UserSession activeSession = activeSessions.Find(delegate(UserSession compare)
					{
						return (compare.Username == username);
					});

					if (activeSession == null)
					{
						return (false);
					}

					if (activeSession.IsExpired())
					{
						log.AppendLine(string.Format("Exchange API logon for user '{0}' expired", activeSession.Username));
						activeSessions.Remove(activeSession);
						// An address with no sessions left is removed, so empty lists do not pile
						// up.
						if (activeSessions.Count == 0)
						{
							_authenticatedUsers.Remove(clientAddress);
						}
						return (false);
					}

					activeSession.ExtendExpiration();
					return (true);
				}
			}
		}

		public override void AuthenticateUser(HttpContext context, string username, bool failOpen, LogBuilder log)
		{
			string clientAddress = Util.GetIpAddressFromContext(context);

			List<UserSession> sessionsAuthenticatingForIp = null;
			UserSession activeSession = null;
			lock (_authenticatingUsers)
			{
				if (_authenticatingUsers.TryGetValue(clientAddress, out sessionsAuthenticatingForIp))
				{
					activeSession = sessionsAuthenticatingForIp.Find(delegate(UserSession compare)
					{
						return (compare.Username == username);
					});

					if (activeSession != null)
					{
						throw (new AuthenticationInProgressException(activeSession));
					}
				}
				else
				{
					sessionsAuthenticatingForIp = new List<UserSession>();
					_authenticatingUsers[clientAddress] = sessionsAuthenticatingForIp;
				}

				activeSession = new UserSession(username);
				sessionsAuthenticatingForIp.Add(activeSession);
				// The new session's monitor is held until the finally block. Anyone locking the
				// session carried by an AuthenticationInProgressException therefore waits for this
				// attempt to end.
				Monitor.Enter(activeSession);
			}

			try
			{
				// With failOpen the API call is skipped and the user is recorded as authenticated
				// anyway; if the call throws, the user is not recorded.
				if (!failOpen)
				{
					_client.AuthenticateUser(username, clientAddress, log);
				}

				lock (_authenticatedUsers)
				{
					List<UserSession> activeSessionsForIp = null;
					if (!_authenticatedUsers.TryGetValue(clientAddress, out activeSessionsForIp))
					{
						activeSessionsForIp = new List<UserSession>();
						_authenticatedUsers[clientAddress] = activeSessionsForIp;
					}

					lock (activeSessionsForIp)
					{
						activeSessionsForIp.Add(activeSession);
					}
				}
			}
			finally
			{
				lock (_authenticatingUsers)
				{
					sessionsAuthenticatingForIp.Remove(activeSession);
					if (sessionsAuthenticatingForIp.Count == 0)
					{
						_authenticatingUsers.Remove(clientAddress);
					}
				}

				Monitor.Exit(activeSession);
			}
		}
	}
}
