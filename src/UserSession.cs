/*
 * Tracks one username and a sliding UTC expiry time, set to now plus the default cookie lifetime
 * on creation and on each extension.
 */
using System;

namespace Valnovan
{
	class UserSession
	{
		String _username;
		DateTime _expires;

		public UserSession(string username)
		{
			_username = username;
			ExtendExpiration();
		}

		public string Username
		{
			get { return (_username); }
		}

		public bool IsExpired()
		{
			return (_expires < DateTime.UtcNow);
		}

		public void ExtendExpiration()
		{
			_expires = DateTime.UtcNow + ValnovanBakery.GetDefaultCookieLifetime();
		}
	}
}
