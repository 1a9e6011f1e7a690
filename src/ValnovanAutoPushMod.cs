/*
 * Authenticates users through a user-session manager that is shared by all instances of this
 * module. ValnovanAuthenticateRequest first syncs time with the service, and a FailOpenException
 * from that sync switches the manager into fail-open mode. A request that meets an authentication
 * already in progress waits on that session's lock and then rechecks the user. Any failure sets a
 * 403 status, ends the request early and returns false.
 */
using System;
using System.Web;
using System.Threading;

namespace Valnovan
{
    public class ValnovanAutoPushMod : ValnovanBaseHttpMod
    {
        /// <summary>
        /// The manager is static, so it is shared by every module instance; it stays null until
        /// InitializeOnce runs.
        /// </summary>
        internal static UsersByIpAddress _usersByIpAddress;

        protected override void InitializeOnce(HttpApplication application, LogBuilder warnings)
        {
            base.InitializeOnce(application, warnings);

            _usersByIpAddress = new UsersByIpAddress(_client);
        }

        /// <summary>
        /// Virtual so a subclass can choose the manager per request; this class always returns the
        /// shared one.
        /// </summary>
        internal virtual UserSessionManager GetUserManager(HttpContext context)
        {
            return _usersByIpAddress;
        }

        protected override bool IsValnovanAuthenticatedRequest(HttpContext context, string username, LogBuilder log)
        {
            return GetUserManager(context).IsUserAuthenticated(context, username, log);
        }

        protected override bool ValnovanAuthenticateRequest(HttpContext context, string username, LogBuilder log)
        {
            try
            {
                bool failOpen = false;

                try
                {
                    // Only FailOpenException enables fail-open; any other exception from the sync
                    // goes to the outer catch and produces a 403.
                    UpdateValnovanTime(log);
                }
                catch (FailOpenException)
                {
                    failOpen = true;
                    log.AppendLine("Timeout or network error on all attempts to connect to Valnovan; failing open");
                }

                try
                {
                    GetUserManager(context).AuthenticateUser(context, username, failOpen, log);
                }
                catch (AuthenticationInProgressException e)
                {
                    // Wait for the first auth attempt to complete
                    UserSession session = e.UserSession;
                    // The empty body blocks until the thread that holds the session's lock
                    // releases it, and the result is then rechecked below.
                    lock (session)
                    {
                    }

                    if (IsValnovanAuthenticatedRequest(context, username, log))
                    {
                        log.AppendLine("Authentication succeeded");
                    }
                    else
                    {
                        throw new Exception("Authentication failed");
                    }
                }

                // True means the user is authenticated, and false follows the 403 path below.
                return true;
            }
            catch (Exception exception)
            {
                log.AppendLine(String.Format("Caught exception while processing request: {0}", exception));

                // CompleteRequest skips the remaining pipeline stages up to EndRequest, so the 403
                // response is sent without running the handler.
                context.Response.StatusCode = (int)System.Net.HttpStatusCode.Forbidden;
                context.ApplicationInstance.CompleteRequest();
            }

            return false;
        }

        public override MachineConfiguration config
        {
            get
            {
                // Only the creation step is locked, and the cached value is returned outside the
                // lock.
                lock (this)
                {
                    if (_config == null)
                        _config = new MachineConfiguration(DefaultConfigKeyPath);
                }
                return _config;
            }
        }
    }
}
