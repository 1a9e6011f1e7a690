/*
 * Shared helpers for username casing, client address lookup, the debug-log switch and Unix-time
 * conversion. It also keeps a locked clock offset that aligns local time to the service's time.
 */
using System;
using System.Linq;
using System.Web;

namespace Valnovan
{
	public static class Util
	{
		private static Object _timeOffsetLock = new Object();
		private static Int64 _timeOffset = 0L;

		// DebugLogging controls whether or not LogBuilder records "debug" lines
		private static bool _debugLogging = false;

		public static string CanonicalizeUsername(string username)
		{
			// Lowercases using the current culture's rules.
			return username.ToLower();
		}

		public static string GetIpAddressFromContext(HttpContext context)
		{
			return (context.Request.UserHostAddress);
		}

		public static bool debugLogging
		{
			get
			{
				return (_debugLogging);
			}
			set
			{
				_debugLogging = value;
			}
		}

		public static long TimeOffset
		{
			get
			{
				lock (_timeOffsetLock)
				{
					return _timeOffset;
				}
			}
			set
			{
				lock (_timeOffsetLock)
				{
					_timeOffset = value;
				}
			}
		}

		public static DateTime UnixTimeToDateTime(long unixTime)
		{
			DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			return unixEpoch.AddSeconds(unixTime);
		}

		public static long DateTimeToUnixTime(DateTime date)
		{
			DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			// Fractional seconds are truncated by the cast, and the date is treated as UTC
			// whatever its Kind.
			return (long)date.Subtract(unixEpoch).TotalSeconds;
		}

		/// <summary>
		/// Sets TimeOffset from the given server time and the local clock
		/// </summary>
		public static void SetAdjustedTime(long currentValnovanTime)
		{
			long localTime = Util.DateTimeToUnixTime(DateTime.UtcNow);
			// Offset in seconds: a server time of 1000 against a local 990 stores 10, which
			// GetAdjustedTime then adds to the local UTC clock.
			Util.TimeOffset = currentValnovanTime - localTime;
		}

		public static DateTime GetAdjustedTime()
		{
			return (DateTime.UtcNow.AddSeconds(TimeOffset));
		}
	}
}
