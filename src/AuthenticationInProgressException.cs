/*
 * Exception raised when a user's authentication is already under way; it carries that pending
 * session.
 */
using System;

namespace Valnovan
{
	class AuthenticationInProgressException : Exception
	{
		private UserSession _userSession;

		public AuthenticationInProgressException(UserSession user)
		{
			_userSession = user;
		}

		public UserSession UserSession
		{
			get { return (_userSession); }
		}
	}
}
