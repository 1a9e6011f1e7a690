/*
 * Defines exceptions that carry an HTTP status code; the bad-response variant builds its message
 * from the status and the inner exception.
 */
using System;
using System.Runtime.Serialization;

namespace Valnovan
{
	[Serializable]
	public class ValnovanException : Exception
	{
		/// <summary>
		/// The serialization constructor reads nothing extra, so a deserialized instance has zero
		/// here.
		/// </summary>
		public int HttpStatus { get; private set; }
		
		public ValnovanException(int http_status, string message, Exception inner)
			:
			base(message, inner)
		{
			HttpStatus = http_status;
		}

		protected ValnovanException(SerializationInfo info, StreamingContext ctxt) : base(info, ctxt)
		{
		}
	}

	[Serializable]
	public class BadResponseException : ValnovanException
	{
		public BadResponseException(int http_status, Exception inner)
			:
			base(http_status, FormatMessage(http_status, inner), inner)
		{
		}
		protected BadResponseException(SerializationInfo info, StreamingContext ctxt) : base(info, ctxt)
		{
		}

		private static string FormatMessage(int http_status, Exception inner)
		{
			string inner_msg = "(null)";
			if (inner != null)
				inner_msg = String.Format("'{0}'", inner.Message);
			// Status 502 with inner message timeout yields: Got error 'timeout' with HTTP Status
			// 502.
			return String.Format("Got error {0} with HTTP Status {1}",
				inner_msg, http_status);
		}
	}
}
