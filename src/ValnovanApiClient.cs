/*
 * Holds a ValnovanApi client whose integration key, secret key and host are read from the registry
 * at construction. PreAuthenticateUser retries the preauth endpoint, accepts one of four results,
 * and otherwise falls back to allow or deny. AuthenticateUser runs preauth and then, only for
 * "auth", the auth endpoint. It signals refusal by throwing, and returning normally means the user
 * passed. GetValnovanTime reads the service's clock through the ping endpoint.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Valnovan
{
    class ValnovanApiClient
    {
        /// <summary>
        /// These are the only preauth results accepted; any other value counts as a failed attempt.
        /// </summary>
        public const string PREAUTH_RESULT_AUTH = "auth";
        public const string PREAUTH_RESULT_ALLOW = "allow";
        public const string PREAUTH_RESULT_DENY = "deny";
        public const string PREAUTH_RESULT_ENROLL = "enroll";

        protected ValnovanApi _client;
        /// <summary>
        /// The number of preauth attempts made before falling back to the fail-open or fail-closed
        /// result.
        /// </summary>
        public const int PREAUTH_RETRIES = 3;

        public ValnovanApiClient(String agent_name, String agent_version, String settingsKeypath = "SOFTWARE\\Valnovan Security\\ValnovanIis")
        {
            // If the key is absent, OpenSubKey returns null and the GetValue call below throws, so
            // construction fails.
            using (RegistryKey settingsKey = Registry.LocalMachine.OpenSubKey(settingsKeypath))
            {
                // A missing value becomes an empty string and is passed to ValnovanApi as it is.
                String ikey = settingsKey.GetValue("IKey", "").ToString();
                String skey = settingsKey.GetValue("SKey", "").ToString();
                String host = settingsKey.GetValue("Host", "").ToString();
                // For example, agent "x" with version "1.0" gives "x/1.0" before FormatUserAgent
                // is applied.
                String userAgent = ValnovanApi.FormatUserAgent(String.Format("{0}/{1}", agent_name, agent_version));

                _client = new ValnovanApi(ikey, skey, host, userAgent);
            }
        }

        // Calls /auth/v2/preauth
        public string PreAuthenticateUser(string username, string ipaddr, LogBuilder log)
        {
            // This overload fails closed, so exhausting all retries yields "deny".
            return PreAuthenticateUser(username, ipaddr, log, false);
        }

        public string PreAuthenticateUser(string username, string ipaddr, LogBuilder log, bool failopen)
        {
            Dictionary<string, String> parameters = new Dictionary<string, String>();
            parameters["username"] = username;
            parameters["ipaddr"] = ipaddr;
            // With three attempts, an unreachable service can take up to about three of these
            // timeouts before the fallback result is returned.
            int timeout = 10000;  // Connection timeout of 10s (effectively the timeout per preauth call)

            for (int i = 0; i < PREAUTH_RETRIES; ++i)
            {
                try
                {
                    Dictionary<string, Object> response = _client.JSONApiCall<Dictionary<string, Object>>("POST", "/auth/v2/preauth", parameters, timeout, Util.GetAdjustedTime());

                    // A missing "result" key throws KeyNotFoundException. It is caught below and
                    // counted as a failed attempt, the same as a network error.
                    String result       = response["result"]     as String;
                    String status_msg   = response.ContainsKey("status_msg") ? response["status_msg"] as String : String.Empty;

                    if (String.IsNullOrEmpty(result))
                    {
                        throw new Exception("result element missing or empty");
                    }

                    log.AppendLine(String.Format("preauth response: {0} ({1})", result, status_msg));

                    if (result == PREAUTH_RESULT_AUTH || result == PREAUTH_RESULT_ALLOW || result == PREAUTH_RESULT_DENY || result == PREAUTH_RESULT_ENROLL)
                    {
                        return result;
                    }
                    else
                    {
                        // An unknown result is retried too, so a value that stays unexpected ends
                        // in the fallback result and not in an exception.
                        throw new Exception("Unexpected result value: " + result);
                    }
                }
                catch (Exception e)
                {
                    // Any exception, not only a timeout, uses up an attempt, and the logged
                    // attempt number counts from 0.
                    log.AppendLine(String.Format("WARNING: Failed to preauth user {0} - attempt {1}: {2}", username, i, e));
                }
            }
            // The caller gets "allow" or "deny" here just as if the service had said so, and only
            // the log shows that this was a fallback.
            if (failopen)
            {
                log.AppendLine("Timeout or network error on all attempts to connect to Valnovan; failing open");
                return PREAUTH_RESULT_ALLOW;
            }
            else
            {
                log.AppendLine("Timeout or network error on all attempts to connect to Valnovan; failing closed");
                return PREAUTH_RESULT_DENY;
            }
        }

        // This calls preauth before calling auth.  Don't call this if you have already
        // called preauth yourself.
        public void AuthenticateUser(string username, string ipaddr, LogBuilder log)
        {
            AuthenticateUser(username, ipaddr, log, false);
        }

        public void AuthenticateUser(string username, string ipaddr, LogBuilder log, bool failopen)
        {
            // Preauth returns only the four accepted values, so only "auth" falls through to the
            // auth call below.
            string preauth_result = PreAuthenticateUser(username, ipaddr, log, failopen);

            switch (preauth_result)
            {
                case PREAUTH_RESULT_DENY:
                {
                    throw new Exception("Authentication denied");
                }
                case PREAUTH_RESULT_ENROLL:
                {
                    throw new Exception("User does not exist");
                }
                case PREAUTH_RESULT_ALLOW:
                {
                    log.AppendLine("User bypassing secondary authentication");
                    return;
                }
            }
            // Else, authenticate below

            Dictionary<string, String> parameters = new Dictionary<string, String>();
            parameters["username"] = username;
            parameters["factor"] = "auto";
            parameters["device"] = "auto";
            parameters["ipaddr"] = ipaddr;

            // The auth call is made once with no retry loop, so a network or parse error
            // propagates straight to the caller.
            Dictionary<string, Object> response = _client.JSONApiCall<Dictionary<string, Object>>("POST", "/auth/v2/auth", parameters, 0, Util.GetAdjustedTime());

            String result       = response["result"]     as String;
            String status       = response.ContainsKey("status") ? response["status"] as String : String.Empty;
            String status_msg   = response.ContainsKey("status_msg") ? response["status_msg"] as String : String.Empty;

            if (String.IsNullOrEmpty(result))
            {
                throw new Exception("result element missing or empty");
            }

            log.AppendLine(String.Format("auth response: {0} ({1}): {2}", result, status, status_msg));

            // Only "allow" returns normally, and every other result throws, so callers must treat
            // an exception as refusal.
            switch (result)
            {
                case "allow":
                    log.AppendLine("Authentication succeeded");
                    break;
                case "deny":
                    throw new Exception("Authentication denied");
                default:
                    throw new Exception("Unexpected result value: " + result);
            }
        }

        /// <summary>
        /// Errors from the ping call itself occur before the try and propagate unchanged. Only a
        /// missing or non-numeric "time" is turned into the generic exception.
        /// </summary>
        public long GetValnovanTime()
        {
            int timeout = ValnovanBaseHttpMod.TIME_SYNC_REQUEST_TIMEOUT_MSEC;

            Dictionary<string, String> parameters = new Dictionary<string, String>();
            Dictionary<string, Object> response = _client.JSONApiCall<Dictionary<string, Object>>("GET", "/auth/v2/ping", parameters, timeout);

            try
            {
                Int64 valnovanTime = Convert.ToInt64(response["time"]);
                return valnovanTime;
            }
            catch (Exception)
            {
                throw new Exception("time element missing or invalid");
            }
        }
    }
}
