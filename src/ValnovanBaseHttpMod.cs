using System;
using Valnovan;
using System.Web;
using System.Web.Configuration;
using System.Xml.Serialization;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Security.Cryptography;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Text;
using System.Threading;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

namespace Valnovan {
    /// <summary>
    /// IIS context exception that indicates that Valnovan two-factor authentication should be skipped due to a network error or other issue.
    /// </summary>
    public class FailOpenException : Exception {
        /// <summary>
        /// Thrown by time sync so that request handling can let the user through when Valnovan is
        /// unreachable and FailOpen is set.
        /// </summary>
        public FailOpenException() { }
    }

    /// <summary>
    /// serves as the basis of the 2fa http module that runs within IIS
    /// </summary>
    public abstract class ValnovanBaseHttpMod: IHttpModule {

        public const string EVENT_LOG = "Valnovan IIS Integration";
        public const string EVENT_SOURCE = "Valnovan IIS Integration";
        public const string DefaultConfigKeyPath = @"SOFTWARE\MelmeRex\ValnovanIis";

        /// <summary>
        /// Process-wide flag. It is read outside the lock as a fast path and checked again inside
        /// it.
        /// </summary>
        private static bool _initialized = false;

        // How frequently to sync Valnovan's clock with the resource server's clock
        public const int TIME_SYNC_INTERVAL_SEC = 60;

        // How many times to retry fetching Valnovan's time before giving up
        public const int TIME_SYNC_RETRIES = 3;

        public const int TIME_SYNC_REQUEST_TIMEOUT_MSEC = 10 * 1000; // 10 seconds


        /// <summary>
        /// Starts at the epoch so the first request always triggers a sync.
        /// </summary>
        private static DateTime _lastTimeSync = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Remembers that the last sync failed open. Requests inside the sync interval then also
        /// fail open without contacting Valnovan.
        /// </summary>
        private static bool _timeSyncFailOpen = false;
        private static object _initializationLock = new object();
        private static object _timeSyncLock = new object();
        private static EventLog _eventLog;
        protected static ValnovanCookieEncoder _cookieEncoder;

        /// <summary>
        /// Backing field of the config property; each module creates it on first use.
        /// </summary>
        protected MachineConfiguration _config;

        // Client object for Valnovan Web
        internal static ValnovanApiClient _client;


        /// <summary>
        /// Determines whether the specified context is valnovan authenticated request.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="username">The username.</param>
        /// <param name="log">The log.</param>
        /// <returns>
        ///   <c>true</c> if the specified context is valnovan authenticated request; otherwise, <c>false</c>.
        /// </returns>
        abstract protected bool IsValnovanAuthenticatedRequest(HttpContext context, string username, LogBuilder log);

        /// <summary>
        /// Authenticates the request.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="username">The username.</param>
        /// <param name="log">The log.</param>
        // return true if the user may proceed without further interaction.
        abstract protected bool ValnovanAuthenticateRequest(HttpContext context, string username, LogBuilder log);




        #region server interchangable
        //------------------------------   member properties / types that are dependent on the server:
        public abstract MachineConfiguration config
        {
            get;
        }

        #endregion
        #region Initialization functionality

        /// <summary>
        /// Initializes the specified context.
        /// Using an IHttpModule context.
        /// </summary>
        /// <param name="application">The context.</param>
        public virtual void Init(HttpApplication application) {
            LogBuilder log = new LogBuilder();
            log.AppendDebugLine(string.Format("ValnovanIisHttpMod::Init called for server {0}", application.Server.MachineName));

            try {
                // by default, we succeeded.
                EventLogEntryType eventLogType = EventLogEntryType.Information;

                // check if we have not yet initialized the module.
                if (!_initialized) {
                    // Double-checked initialization: IIS creates several module instances, but the
                    // static state must be built once.
                    lock (_initializationLock) {
                        log.AppendDebugLine("Performing one-time module initialization");

                        if (!_initialized) {
                            LogBuilder initWarnings = new LogBuilder();
                            this.InitializeOnce(application, initWarnings);

                            string warningStr = initWarnings.ToString();
                            if (warningStr.Length != 0) {
                                log.AppendLine("One-time module initialization completed with warnings:");
                                log.Append(warningStr);
                                eventLogType = EventLogEntryType.Warning;
                            } else {
                                log.AppendDebugLine("One-time module initialization succeeded");
                            }

                            // Set only after InitializeOnce succeeds. If it throws, the next Init
                            // call tries again.
                            _initialized = true;
                        }
                    }
                }

                // every time this is called, we need to initialize this stuff
                this.InitializeApplicationEventHandlers(application);

                log.AppendDebugLine("ValnovanIisHttpMod::Init completed successfully");

                // Every Init writes to the event log. Debug lines are filtered by LogBuilder, so a
                // plain success may log nothing.
                ValnovanBaseHttpMod.LogEvent(log, eventLogType);
            } catch (Exception e) {
                log.AppendLine(string.Format("Caught exception while initializing {0}:  {1}{2}",
                    e.GetType().Name, e.Message, e.StackTrace));
                ValnovanBaseHttpMod.LogEvent(log, EventLogEntryType.Error);
                // A failed Init is rethrown so IIS does not run the application with this module
                // half initialized.
                throw; // rethrow, preserving the stack trace
            }

        }

        /// <summary>
        /// Performs the single initialization procedure applicable to all instantiations of this object type.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="warnings">The warnings.</param>
        protected virtual void InitializeOnce(HttpApplication application, LogBuilder warnings) {

            // Open the Valnovan event log
            try {
                // Creating an event source needs administrative rights, so this can raise
                // SecurityException under a normal app-pool identity.
                if (!EventLog.Exists(ValnovanBaseHttpMod.EVENT_LOG) || !EventLog.SourceExists(ValnovanBaseHttpMod.EVENT_SOURCE))
                    EventLog.CreateEventSource(new EventSourceCreationData(ValnovanBaseHttpMod.EVENT_SOURCE, ValnovanBaseHttpMod.EVENT_LOG));

                _eventLog = new EventLog(ValnovanBaseHttpMod.EVENT_LOG, ".", EVENT_SOURCE);
            } catch (System.Security.SecurityException exc) {
                warnings.AppendLine("Unable to open event log: " + exc.Message);

                // Outside debugging, a missing event log is only a warning and LogEvent then
                // writes to the console alone.
                if (application.Context.IsDebuggingEnabled)  // die if this is dev
                    throw;
            }

            // Initialized
            Util.debugLogging = this.config.DebugLoggingEnabled;
            // The cookie key comes from the configured akey. Changing it invalidates every
            // outstanding cookie and params value.
            _cookieEncoder = new ValnovanCookieEncoder(this.config.AKeyBytes); // convert akey into cookie encoder

            _client = new ValnovanApiClient(this.GetType().Name, Assembly.GetExecutingAssembly().GetName().Version.ToString(), this.settingsKeyPath);
        }

        /// <summary>
        /// Gets the settings key path.
        /// </summary>
        /// <value>
        /// The settings key path.
        /// </value>
        public virtual string settingsKeyPath {
            get { return DefaultConfigKeyPath; }
        }

        /// <summary>
        /// Initializes any component-specific event handlers that need to be hooked into
        /// the application lifecycle
        /// </summary>
        /// <param name="application">The application.</param>
        protected virtual void InitializeApplicationEventHandlers(HttpApplication application) {
            // PostAuthorizeRequest runs after IIS has established the user, so context.User is
            // populated when the second factor is checked.
            application.PostAuthorizeRequest += new EventHandler(this.Application_PostAuthorizeRequest);
        }

        /// <summary>
        /// Apps the authenticate request.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="args">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected void Application_PostAuthorizeRequest(object source, EventArgs args) {
            HttpContext httpContext = HttpContext.Current;

            LogBuilder log = new LogBuilder();

            try {
                // Log some request context for debugging
                LogContext(httpContext, log);

                // Check if it is a logoff request (e.g. http://blah/path/valnovan_web.aspx?logout=true)
                if (ShouldRequestedResourceLogOff(httpContext, log)) {
                    // A logoff request skips the second factor entirely and only runs
                    // OnLogoffAction.
                    log.AppendDebugLine("Resource is a logoff URI");
                    OnLogoffAction(httpContext, log);
                } else {
                    // get authentication username and perhaps obfuscate it depending on settings
                    string username = GetUsernameIfAuthenticationRequired(httpContext, log);

                    // Check if user authentication is required
                    if (username != null) {
                        log.AppendLine(string.Format("ValnovanIisHttpMod::Application_PostAuthorizeRequest: '{0}';\n",
                            httpContext.Request.Url));

                        // user name to be used in dual_* interactions
                        log.AppendLine(string.Format("Username being sent to Valnovan: {0}\n", username));

                        // A valid cookie lets the request through. Otherwise the subclass decides
                        // whether to redirect or allow.
                        if (IsValnovanAuthenticatedRequest(httpContext, username, log)) {
                            log.AppendLine("Authentication succeeded");
                        } else {
                            ValnovanAuthenticateRequest(httpContext, username, log);
                        }
                    } else {
                        log.AppendDebugLine("Authentication not required");
                    }
                }

                LogEvent(log, EventLogEntryType.Information);
            } catch (ThreadAbortException) {
                LogEvent(log, EventLogEntryType.Information);
                throw; // rethrow
            } catch (Exception e) {
                log.AppendLine(string.Format("Caught exception while processing request: {0}", e));
                LogEvent(log, EventLogEntryType.Error);
                // Other exceptions are rethrown, so the request fails instead of passing without a
                // second factor.
                throw;
            }
        }



        /// <summary>
        /// Logs context about the user's request
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="log">The log.</param>
        protected virtual void LogContext(HttpContext context, LogBuilder log) {

            // Log relevant request info
            log.AppendDebugLine(string.Format("URL: '{0}'; ", context.Request.Url));
            log.AppendDebugLine(string.Format("Referrer: '{0}'", context.Request.UrlReferrer));
            log.AppendDebugLine(string.Format("Raw URL: '{0}'", context.Request.RawUrl));
            log.AppendDebugLine(string.Format("Client IP: {0}", Util.GetIpAddressFromContext(context)));

            // Log what headers we got, with credentials and cookies redacted.
            log.AppendDebugLine("Received HTTP Headers:");
            // Credential and cookie headers are replaced with "[redacted]" so secrets never reach
            // the event log.
            foreach (string key in context.Request.Headers) {
                string headerValue = IsSensitiveHeader(key) ? "[redacted]" : context.Request.Headers.Get(key);
                log.AppendDebugLine(string.Format("{0}: {1}", key, headerValue));
            }

            log.AppendDebugLine(""); // end blank line in log for visual separation
        }

        private static bool IsSensitiveHeader(string headerName) {
            return string.Equals(headerName, "Authorization", StringComparison.OrdinalIgnoreCase)
                || string.Equals(headerName, "Proxy-Authorization", StringComparison.OrdinalIgnoreCase)
                || string.Equals(headerName, "Cookie", StringComparison.OrdinalIgnoreCase);
        }

        public virtual void Dispose() {
        }

        #endregion

        #region Controlling Whether Second Factor Is Required

        /// <summary>
        /// Gets the name of the username if authentication required.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="log">The log.</param>
        /// <returns>null if username is not authencated, otherwise string username</returns>
        protected virtual string GetUsernameIfAuthenticationRequired(HttpContext context, LogBuilder log) {
            // Check if this resource is whitelisted
            if (this.IsRequestedResourceWhitelisted(context, log))
                return null;

            // Check if user is authenticated
            string username = this.GetAuthenticatedUsername(context, log);
            // Anonymous users get no second factor. Only authenticated requests are checked.
            if (username == null)
                return null;

            // Check if user is whitelisted
            // This is a no-op unless overriden by sub class's IsUserWhitelisted
            if (this.IsUserWhitelisted(context, username, log))
                return null;

            // Return this specific implementations' format of username
            return this.config.UseUpnUsername ? GetUpnUsername(username, log) : username;
        }


        /// <summary>
        /// This method is called when logoff is requested.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="log">The log.</param>
        protected virtual void OnLogoffAction(HttpContext context, LogBuilder log) {
            // do nothing
        }


        /// <summary>
        /// Determines whether [is requested resource whitelisted] [the specified context].
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="log">The log.</param>
        /// <returns>
        ///   <c>true</c> if [is requested resource whitelisted] [the specified context]; otherwise, <c>false</c>.
        /// </returns>
        protected virtual bool IsRequestedResourceWhitelisted(HttpContext context, LogBuilder log) {
            // don't whitelist anything unless we're overriden by subclass
            return false;
        }

        /// <summary>
        /// Determines whether the requested resource is a logoff request.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="log">The log.</param>
        /// <returns>
        ///   <c>true</c> if the requested resource should log the user off; otherwise, <c>false</c>.
        /// </returns>
        protected virtual bool ShouldRequestedResourceLogOff(HttpContext context, LogBuilder log) {
            // subclasses implement
            return false;
        }

        /// <summary>
        /// Determines whether a user is whitelisted and does not require second factor
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="username">username of the credential (authenticated user)</param>
        /// <param name="log">The log.</param>
        /// <returns>
        ///   <c>true</c> if [is user whitelisted] [the specified context]; otherwise, <c>false</c>.
        /// </returns>
        protected virtual bool IsUserWhitelisted(HttpContext context, string username, LogBuilder log) {
            return false;
        }

        /// <summary>
        /// Gets the authenticated username if exists.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="log">The log.</param>
        /// <returns>null if not authenticated, otherwise string username</returns>
        protected string GetAuthenticatedUsername(HttpContext context, LogBuilder log) {
            // This should never happen, both IIS7 and ADFS 2 have IPrincipal.Identity.
            // But if it does somehow, then we have mismatched binaries and configuration.
            if (context.User == null || context.User.Identity == null)
                throw new Exception("Anonymous authentication in use");

            // If the user is not authenticated, ignore
            // This occurs when anonymous authentication is used.
            if (!context.User.Identity.IsAuthenticated) {
                log.AppendDebugLine("User is not authenticated; resource not protected");
                return null;
            }

            return Util.CanonicalizeUsername(context.User.Identity.Name);
        }

        #endregion

        #region UPN Logic Helpers

        /// <summary>
        /// Parses the down-level logon name that may be returned 
        /// within the Identity.Name value (IIS) and/or the username to
        /// be sent to Valnovan and returns the exact username and domain to be sent to Valnovan.
        /// </summary>
        /// <param name="logonuserUsername">IIS formatted username which contains the exact user to be sent to Valnovan.  May contain
        /// traditional NetBios domain style (NETBIOS\user) or UPN style user@upnsuffix.com</param>
        /// <param name="logonuserDomain">May be empty, but IIS's LOGON_USER may contain the trusted domain the user should be autehtnicating
        /// when Form Authentication is being used.  Example - Form Authentication trusted server is in Domain B, however when user logs in
        /// they are trying to logon to Domain A.  LOGON_USER contains Domain A, while username parameter contains Domain B.</param>
        /// <param name="exactUsername">username to be sent to Valnovan</param>
        /// <param name="exactDomain">friendly domain to be sent to Valnovan</param>
        public static void ParseExactUsernameDomain(string logonuserUsername, string logonuserDomain, out string exactUsername, out string exactDomain) {
            string friendlyDomain = "";

            exactUsername = "";
            exactDomain = "";

            if (logonuserDomain != null) {
                exactDomain = logonuserDomain;
            }

            if (logonuserUsername != null) {

                int posBackslash = logonuserUsername.IndexOf(@"\");
                int posAtSign = logonuserUsername.IndexOf("@");

                if (posAtSign == -1 && posBackslash != -1) {
                    exactUsername = logonuserUsername.Substring(posBackslash + 1);
                    friendlyDomain = logonuserUsername.Substring(0, posBackslash);
                } else if (posAtSign != -1 && posBackslash == -1) {
                    exactUsername = logonuserUsername.Substring(0, posAtSign);
                    friendlyDomain = logonuserUsername.Substring(posAtSign + 1);
                } else if (posAtSign != -1 && posBackslash != -1) {
                    // Both separators are present: whichever comes first decides the format.
                    if (posBackslash < posAtSign) {
                        exactUsername = logonuserUsername.Substring(posBackslash + 1);
                        friendlyDomain = logonuserUsername.Substring(0, posBackslash);
                    } else {
                        exactUsername = logonuserUsername.Substring(0, posAtSign);
                        friendlyDomain = logonuserUsername.Substring(posAtSign + 1);
                    }
                } else {
                    // With no separator the whole name is the user and the domain stays empty
                    // unless logonuserDomain supplies one.
                    exactUsername = logonuserUsername;
                }
            }

            // if logon doesn't contain one, then it must be in username returned
            if (exactDomain.Length == 0) {
                exactDomain = friendlyDomain;
            }

        }


        public static string GetFqdnFromDomain(string friendlyDomainName, LogBuilder log) {
            try {
                Domain activeDirectoryDomain =
                    Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, friendlyDomainName));
                log.AppendDebugLine(string.Format("Translated FriendlyDomain: {0} to FQDN: {1}", friendlyDomainName,
                    activeDirectoryDomain.Name));
                return activeDirectoryDomain.Name;
            } catch (DirectoryServicesCOMException e) {
                log.AppendLine(string.Format("Failed to determine FQDN from FriendlyDomain {0}\nError:\n{1}",
                    friendlyDomainName, e.Message));
                return null;
            }
        }



        /// <summary>
        /// Generates the base DN.
        /// </summary>
        /// <param name="fqdn">The FQDN.</param>
        /// <param name="log">The log.</param>
        /// <returns></returns>
        /// <remarks>
        /// Example output:
        /// Full Domain Name: DOMAIN.LOCAL;   Base DN: DC=DOMAIN,DC=LOCAL
        /// Full Domain Name: GROUP.CHILD.DOMAIN.LOCAL;   Base DN: DC=GROUP,DC=CHILD,DC=DOMAIN,DC=LOCAL
        /// Full Domain Name: DOMAIN.GOV;   Base DN: DC=DOMAIN,DC=GOV
        /// </remarks>
        private static string GenerateBaseDN(string fqdn, LogBuilder log) {
            StringBuilder ldapConnPath = new StringBuilder();

            // Split FQDN by '.'
            string[] domainArray = fqdn.Split(new char[] { '.' });

            // Iterate through all tokens by domain
            // ie. GROUP.CHILD.DOMAIN.LOCAL 
            for (int i = 0; i < domainArray.Length; i++) {
                string domain = domainArray[i];
                ldapConnPath.Append(string.Format("DC={0}", domain));

                // The comma goes between labels only. For example, "A.B" gives "DC=A,DC=B".
                if (i < domainArray.Length - 1) {
                    // Join DN path if there are more domains (ie. at the end)
                    ldapConnPath.Append(",");
                }

            }

            log.AppendDebugLine(string.Format("Parsed FQDN: {0} into Base DN: {1}", fqdn, ldapConnPath.ToString()));

            return ldapConnPath.ToString();
        }


        /// <summary>
        /// Gets the UPN formatted username.
        /// </summary>
        /// <param name="origUsername">The orig username.</param>
        /// <param name="log">The log.</param>
        /// <returns>The UPN found for origUsername, or origUsername itself
        /// if no corresponding user was found in the domain.</returns>
        private static string GetUpnUsername(string origUsername, LogBuilder log) {
            log.AppendDebugLine(string.Format("Valnovan has been configured for UPN username format. Translating from: {0}", origUsername));

            // Retrieve FriendlyDomain name and friendly username from original username
            string friendlyUsername = "";
            string friendlyDomainName = "";
            // An empty logon domain is passed, so the domain always comes from the username
            // itself.
            ValnovanBaseHttpMod.ParseExactUsernameDomain(origUsername, "", out friendlyUsername, out friendlyDomainName);
            log.AppendDebugLine(String.Format("Split into user = {0}; domain = {1}", friendlyUsername, friendlyDomainName));

            // Lookup FQDN via FriendlyDomain name (e.g. DOMAIN.LOCAL => PROD.USA.DOMAIN.LOCAL)
            string fqdn = GetFqdnFromDomain(friendlyDomainName, log);
            if (fqdn == null) {
                // The domain's FQDN could not be found; passthrough username as fallback
                return origUsername;
            }

            // Translate FQDN into partial LDAP connection string - Base Distinquished Name path (e.g. PROD.USA.DOMAIN.LOCAL => DC=PROD,DC=USA,DC=DOMAIN.DC=LOCAL)
            string ldapConnectionString = GenerateBaseDN(fqdn, log);

            // Connect to LDAP given Domain's base DN string and retrieve corresponding UPN
            using (PrincipalContext principal = new PrincipalContext(ContextType.Domain, fqdn, ldapConnectionString)) {
                // Retrieve UPN record for specified SAM username within given Principal context
                using (UserPrincipal upn = UserPrincipal.FindByIdentity(principal, origUsername)) {
                    if (upn != null) {
                        return upn.UserPrincipalName;
                    } else {
                        // Failed to find upn
                        string msg = "Failed to lookup UPN tied using original username: " + origUsername;

                        // passthrough username as fallback
                        msg += "\nFalling back to SamAccountName";

                        log.AppendDebugLine(msg);
                        // The shared log is flushed here and again by the request handler later,
                        // so these lines can appear twice.
                        LogEvent(log, EventLogEntryType.Error);
                        return origUsername;
                    }
                } // using UserPrincipal
            } // using PrincipalContext
        } // GetUpnUsername method



        #endregion

        #region Valnovan Request Integration
        /// <summary>
        /// Determines whether [should update valnovan time].
        /// </summary>
        /// <returns>
        ///   <c>true</c> if [should update valnovan time]; otherwise, <c>false</c>.
        /// </returns>
        private static bool ShouldUpdateValnovanTime() {
            // _lastTimeSync is only read and written under _timeSyncLock, through UpdateValnovanTime.
            var timeSinceLastSyncSec = (DateTime.UtcNow - _lastTimeSync).TotalSeconds;
            if (timeSinceLastSyncSec < TIME_SYNC_INTERVAL_SEC) {
                if (Util.debugLogging) {
                    LogBuilder log = new LogBuilder();
                    log.AppendDebugLine(string.Format("Time was synced less than {0} seconds ago; Skipping time sync.", TIME_SYNC_INTERVAL_SEC));
                    ValnovanBaseHttpMod.LogEvent(log, EventLogEntryType.Information);
                }

                return false;
            }

            return true;
        }

        // Synchronize time with Valnovan
        /// <summary>
        /// Updates the valnovan time.
        /// </summary>
        /// <param name="log">The log.</param>
        /// <exception cref="FailOpenException">Thrown when Valnovan could not be reached
        /// and fail open is configured</exception>
        protected void UpdateValnovanTime(LogBuilder log) {
            lock (_timeSyncLock) {
                if (!ShouldUpdateValnovanTime()) {
                    // Inside the interval, a previous fail-open outcome is repeated so every
                    // request behaves the same until the next sync attempt.
                    if (this.config.FailOpen && _timeSyncFailOpen)
                        throw new FailOpenException();
                    return;
                }

                // Up to 3 attempts, each bounded by the client's timeout. A request can therefore
                // block up to about 30 seconds while holding the lock.
                for (int i = 0; i < TIME_SYNC_RETRIES; i++) {
                    try {
                        long valnovanTime = _client.GetValnovanTime();
                        Util.SetAdjustedTime(valnovanTime);
                        _lastTimeSync = DateTime.UtcNow;
                        _timeSyncFailOpen = false;

                        log.AppendDebugLine(string.Format("Current Valnovan time is {0}", Util.UnixTimeToDateTime(valnovanTime)));
                        return;
                    } catch (Exception e) {
                        log.AppendLine(string.Format("WARNING: Failed to fetch current Valnovan time - attempt {0}: {1}",
                            i, e));
                        // The general system is complex in that it is designed
                        // to fail closed, but fail open if the Valnovan service is down (but NOT if some other
                        // random paramater is wrong -- that may give an attacker more access).
                        // The below if statements keep this in mind and stop retrying on errors other than
                        // server failures.

                        // Don't retry if this is a normal ValnovanException (reached by contacting Valnovan)
                        if (e is ValnovanException && ((ValnovanException)e).HttpStatus != 200
                            && !(((ValnovanException)e).HttpStatus >= 500 && ((ValnovanException)e).HttpStatus < 600)) {
                            _lastTimeSync = DateTime.UtcNow; // avoid hammering (!!)
                            _timeSyncFailOpen = false;
                            return;
                        }
                    }
                }

                // We didn't succeed after retries. Setting the sync time means requests in the next
                // 60 seconds do not retry Valnovan; with fail open they fail open straight away.
                _lastTimeSync = DateTime.UtcNow; // avoid hammering (!!)
                _timeSyncFailOpen = true;
                if (this.config.FailOpen) {
                    // allow our time sync to succeed/act like it did
                    throw new FailOpenException();
                }
            }
        }
        #endregion

        #region Resource Servers and Events

        /// <summary>
        /// Logs a message to the event log (unless it's an empty string)
        /// </summary>
        /// <param name="log">The log.</param>
        /// <param name="type">The type.</param>
        public static void LogEvent(LogBuilder log, EventLogEntryType type) {
            string logText = log.ToString();
            // Empty logs are skipped so requests that produce no output do not create empty event
            // entries.
            if (logText.Length > 0) {
                // For debugging
                Console.Write(logText);

                // Log to event log
                if (_eventLog != null) {
                    _eventLog.WriteEntry(logText, type);
                }
            }
        }

        /// <summary>
        /// Gets the requested resource, where the resource is relative in 
        /// format to the virtual/application root.  This returns just the part
        /// of the HttpContext.Request.Path that occurs after the
        /// application path of the Request.
        /// 
        /// e.g.:
        /// - ApplicationPath:  '/RootAuthenticatedApp/Media'
        /// - Path:  '/RootAuthenticatedApp/Media/Images/woot.jpg'
        /// - OUTPUT: '/Images/woot.jpg'
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns>string of resource part of request relative to application</returns>
        protected static string GetRequestedResourceRelativeToApplication(HttpContext context) {
            // Assumes Path starts with ApplicationPath. For application "/" and path "/a.jpg" the
            // result is "a.jpg", with no leading slash.
            return context.Request.Path.Substring(context.Request.ApplicationPath.Length);
        }

        #endregion
    }




}
