using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Valnovan {
    /// <summary>
    /// Signs and verifies pipe-separated cookie values with HMAC-SHA256 under one key. The format
    /// is "name|base64(value)|expiresUnix|base64(hmac)". The name is signed but is not checked
    /// against the cookie's own first field.
    /// </summary>
    public class ValnovanCookieEncoder {
        protected byte[] _key;

        /// <summary>
        /// Initializes a new instance of the <see cref="ValnovanCookieEncoder"/> class.
        /// </summary>
        /// <param name="key">The encoding key.</param>
        public ValnovanCookieEncoder(byte[] key) {
            this._key = key;
        }

        /// <summary>
        /// Encodes a cookie for Web SDK authentication.
        /// </summary>
        /// <param name="cookieName">Name of the cookie.</param>
        /// <param name="value">The string value of the cookie.</param>
        /// <param name="expires">Expiry of the cookie.</param>
        /// <returns></returns>
        public string FormatCookieValue(string cookieName, string value, DateTime expires) {
            // The pipe is the field separator, so a name containing one would shift the fields and
            // the value would never verify.
            if (cookieName.Contains("|"))
                throw new FormatException("invalid cookieName");

            // prepare the value to be written
            string encodedValue = Convert.ToBase64String(ValnovanCookieEncoder._encoding.GetBytes(value));
            // Expiry is stored in Unix seconds. For example, 1970-01-01 00:01:40 UTC becomes 100.
            long expiresTime = Util.DateTimeToUnixTime(expires);
            string val = string.Format("{0}|{1}|{2}", cookieName, encodedValue, expiresTime);

            // sign it
            byte[] valBytes = ValnovanCookieEncoder._encoding.GetBytes(val);
            // The signature covers name, encoded value and expiry together, so changing any of the
            // three makes verification fail.
            byte[] sign = ComputeHash(valBytes);

            // construct the cookie
            return string.Format("{0}|{1}", val, Convert.ToBase64String(sign));
        }

        /// <summary>
        /// Attempt to find the signed Valnovan cookie from the cookie header and validate it.
        /// </summary>
        /// <param name="cookieName">The name of the cookie for which to look.</param>
        /// <param name="cookies">The cookie HTTP header.</param>
        /// <param name="log">The log.</param>
        /// <returns>The "actual" cookie value, or null if no cookie was found
        /// or the cookie was invalid.</returns>
        public string TryVerifyCookies(string cookieName, string cookies, LogBuilder log) {
            // Parse out the cookie we're interested in
            Match m = Regex.Match(cookies, @"\A(?:.*[;,] )?" + cookieName + @"=([^,;]+)");
            // The regex only accepts the name at the start of the header or after "; " or ", ".
            // This keeps a longer cookie name ending in the same text from matching.
            if (!m.Success) {
                log.AppendLine("No Valnovan cookie found");
                return null;
            }

            // And try to verify it
            try {
                // Every verification failure is turned into null here, so callers see "no valid
                // cookie" and never an exception.
                return VerifyCookie(cookieName, m.Groups[1].Value, log);
            } catch (Exception e) {
                log.AppendLine(string.Format("Cookie is not valid: {0}", e.Message));
                return null;
            }
        }

        /// <summary>
        /// Verifies the supplied cookie from the Web SDK, throwing an Exception if invalid.
        /// </summary>
        /// <param name="cookieName">The name that the cookie is expected to have.</param>
        /// <param name="cookie">The actual cookie value.</param>
        /// <param name="log">The log.</param>
        /// <returns>The "actual" value sent in the cookie</returns>
        /// <exception cref="System.Exception">
        /// Thrown in many different error cases.
        /// </exception>
        public string VerifyCookie(string cookieName, string cookie, LogBuilder log) {
            // A base64 value cannot contain '|', so exactly four fields are expected. Any other
            // count is rejected before decoding.
            string[] components = cookie.Split(new char[] { '|' });
            if (components.Length != 4)
                throw new Exception("Incorrectly formatted cookie");

            // The signed string is rebuilt from the expected name, not from components[0]. A
            // cookie issued under another name therefore fails the signature check.
            string signedStr = string.Format("{0}|{1}|{2}", cookieName, components[1], components[2]);
            byte[] computedSig = ComputeHash(ValnovanCookieEncoder._encoding.GetBytes(signedStr));
            byte[] actualSig = Convert.FromBase64String(components[3]);

            // The signature is checked before the value is decoded or the expiry parsed, so
            // unsigned input is never decoded further.
            if (!HmacCompare(computedSig, actualSig)) {
                log.AppendDebugLine(string.Format("Expected HMAC: {0}, Actual: {1}",
                    Convert.ToBase64String(computedSig), components[3]));
                throw new Exception("Incorrect cookie signature");
            }

            // The strict encoding throws on malformed UTF-8, which counts as an invalid cookie.
            byte[] encodedValue = Convert.FromBase64String(components[1]);
            string value = ValnovanCookieEncoder._encoding.GetString(encodedValue);

            // Ensure it is not expired
            Int64 expires = Int64.Parse(components[2]);
            // Comparison is against the adjusted clock, so a skewed server clock after a Valnovan time
            // sync still expires cookies on Valnovan's time.
            if (expires < Util.DateTimeToUnixTime(DateTime.UtcNow))
                throw new Exception("Expired cookie");

            // Expiry is logged as an unspecified-kind DateTime counted from 1970-01-01.
            log.AppendLine(string.Format("Cookie valid until {0}", (new DateTime(1970, 1, 1)).AddSeconds(expires)));

            return value;
        }

        /// <summary>
        /// Attempt to validate a signed Valnovan cookie.
        /// </summary>
        /// <param name="cookieName">The name that the cookie is expected to have.</param>
        /// <param name="cookie">The actual cookie value.</param>
        /// <param name="log">The log.</param>
        /// <returns>The "actual" value sent in the cookie, or null if it
        /// could not be verified
        /// </returns>
        public string TryVerifyCookie(string cookieName, string cookie, LogBuilder log) {
            try {
                return VerifyCookie(cookieName, cookie, log);
            } catch (Exception e) {
                log.AppendLine(string.Format("Cookie is invalid: {0}", e));
                return null;
            }
        }

        /// <summary>
        /// Compares two byte arrays in a way that does not leak any information via
        /// timing when the contents differ.
        /// </summary>
        protected bool HmacCompare(byte[] a, byte[] b) {
            // A length mismatch returns early. With SHA-256 HMACs both lengths are always 32 for a
            // valid signature.
            if (a.Length != b.Length)
                return false;

            // if we don't hash these first, then this operation is mathematically
            // trivial to break, since we've now established what the length
            // of the compare string is by the timing
            byte[] aHashed = ComputeHash(a);
            byte[] bHashed = ComputeHash(b);

            // This loop stops at the first differing byte. Because both inputs are hashed under
            // the key first, that position gives no clue about the original bytes.
            for (int i = 0; i < aHashed.Length; i++)
                if (aHashed[i] != bHashed[i])
                    return false;

            return true;
        }

        /// <summary>
        /// A new HMAC object is created per call, so concurrent requests share no hasher state.
        /// </summary>
        protected byte[] ComputeHash(byte[] input) {

            using (System.Security.Cryptography.HMACSHA256 hmac = new System.Security.Cryptography.HMACSHA256(this._key)) {
                return hmac.ComputeHash(input);
            }
        }

        // We declare this field because we want a safe UTF8 encoding; i.e. one that
        // throws exceptions on malformed input bytes for security purposes
        protected static Encoding _encoding = new System.Text.UTF8Encoding(false, true);
    }



}
