using System;
using System.IO;
using System.Text;

namespace Valnovan
{
    /// <summary>
    /// Buffers the whole response in memory. Dispose is a no-op so the data stays readable after
    /// ASP.NET closes the filter.
    /// </summary>
    class ValnovanAdfsResponseFilter : MemoryStream
    {
        private LogBuilder _requestLog;

        public ValnovanAdfsResponseFilter(LogBuilder requestLog)
        {
            _requestLog = requestLog;
        }

        public LogBuilder RequestLog
        {
            get
            {
                return _requestLog;
            }
        }

        protected override void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Reads from the start with a decoder that throws on invalid bytes.
        /// </summary>
        public string GetBufferedResponseAsUTF8String()
        {
            Seek(0, SeekOrigin.Begin);

            try
            {
                // The StreamReader's Dispose calls this stream's Dispose, which does nothing, so
                // the buffer survives.
                using (StreamReader stringReader = new StreamReader(this, new UTF8Encoding(false, true)))
                {
                    return stringReader.ReadToEnd();
                }
            }
            catch (Exception)
            {
                // Allow an exception to pass through, but make sure to reset the position to the end of the stream to
                //   allow the remainder of the original response to be streamed back to the client.
                Seek(0, SeekOrigin.End);
                throw;
            }
        }
    }
}
