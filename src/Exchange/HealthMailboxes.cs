/*
 * Decides whether an account name belongs to an Exchange system or health mailbox by its shape
 * alone. An optional domain part before a backslash is dropped. The rest must be exactly 20
 * characters, start with a known prefix ignoring case, and end in lowercase hex digits. The answer
 * is logged as a debug line.
 */
using System;

namespace Valnovan.Exchange
{
	internal class HealthMailboxes
	{
        LogBuilder _log;

        /// <summary>
        /// Determines whether or not a given username is of the format of "SM_&lt;hex&gt;" or "HealthMailbox&lt;hex&gt;"
        /// 
        /// NOTE:  No other SAM account name validation is done.
        /// </summary>
        public bool IsHealthMailbox(LogBuilder log, string username)
        {
            _log = log;

            bool isHealthMailbox = IsSystemMailboxSamAccountName(username);

            if (isHealthMailbox)
            {
                log.AppendDebugLine(string.Format("{0} is a whitelisted Exchange health mailbox", username));
                return (isHealthMailbox);
            }

            log.AppendDebugLine(string.Format("{0} is not a whitelisted Exchange health mailbox", username));
        	return (isHealthMailbox);
        }

		private bool IsSystemMailboxSamAccountName(string samAccountName)
		{
			// Only the part after the first backslash is checked, so "DOMAIN\HealthMailbox0a1b2c3"
			// becomes "HealthMailbox0a1b2c3".
			int backslashIndex = samAccountName.IndexOf('\\');
			if (backslashIndex != -1)
			{
				samAccountName = samAccountName.Substring(backslashIndex + 1);
			}

			// The length of 20 fixes the size of the hex part: the 13 prefix characters of
			// HealthMailbox leave 7, and the 3 of SM_ leave 17.
			if (samAccountName.Length != 20)
			{
				return (false);
			}

			bool isSystemMailbox = ValidatePrefix(samAccountName, SYSTEM_MAILBOX_PREFIX) && ValidateGuid(samAccountName.Substring(SYSTEM_MAILBOX_PREFIX.Length));
			bool isHealthMailbox = ValidatePrefix(samAccountName, HEALTH_MAILBOX_PREFIX) && ValidateGuid(samAccountName.Substring(HEALTH_MAILBOX_PREFIX.Length));
			return (isSystemMailbox || isHealthMailbox);
		}

		private static string SYSTEM_MAILBOX_PREFIX = "SM_";
		private static string HEALTH_MAILBOX_PREFIX = "HealthMailbox";

		private bool ValidatePrefix(string username, string prefix)
		{
			return (username.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase));
		}

		private bool ValidateGuid(string guidString)
		{
			return (IsHexString(guidString));
		}

		private bool IsHexString(string str)
		{
			foreach (char c in str)
			{
				// Only digits and lowercase a to f pass, so an uppercase hex letter makes the name
				// fail.
				if (c >= '0' && c <= '9')
				{
					continue;
				}
				if (c >= 'a' && c <= 'f')
				{
					continue;
				}
				return (false);
			}
			return (true);
		}
	}
}
