/*
 * Base IIS HTTP module that decides, on each authorized request, whether a second-factor check
 * applies and hands the work to derived classes. Init runs a one-time static setup shared by every
 * module instance in the process, covering the event log, the debug flag and the cookie encoder.
 * It then hooks PostAuthorizeRequest on each HttpApplication. The handler either logs off, or
 * resolves a username through the allowlist, identity and optional UPN lookup, then asks
 * IsDuoAuthenticatedRequest and, failing that, DuoAuthenticateRequest. Each request builds one
 * LogBuilder, and LogEvent writes it to the console and the event log at the end.
 */
using System;
using System.Web;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security;
using System.Text;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Collections.Specialized;
using System.Net;
using System.Text.RegularExpressions;

namespace Duo
{
    /// <summary>
    /// Derived classes supply config and the two abstract second-factor methods, and may override
    /// the allowlist, logoff and event-wiring hooks; the remaining members work from those.
    /// </summary>
    public abstract class DuoBaseHttpMod : IHttpModule
    {
        /// <summary>
        /// Static, so the one-time setup covers every subclass and instance in the AppDomain; it is
        /// read and set only under _initializationLock in Init, and stays false if InitializeOnce
        /// throws, so the next Init retries.
        /// </summary>
        private static bool _initialized = false;
        private static Object _initializationLock = new object();

        public const string EVENT_LOG = "Duo IIS Integration";
        public const string EVENT_SOURCE = "Duo IIS Integration";

        public const int TIME_SYNC_INTERVAL_SEC = 60 * 1;  // re-sync once a minute
        public const int TIME_SYNC_RETRIES = 3;

        public const int TIME_SYNC_REQUEST_TIMEOUT_MSEC = 10000;  // 10 seconds

        /// <summary>
        /// Query parameter names carried by the return leg of the second-factor redirect;
        /// HasStateAndDuoCode and RemoveStateAndDuoCodeFromURLParameters look for exactly these
        /// keys.
        /// </summary>
        protected const string STATE_PARAM = "state";
        protected const string DUO_CODE_PARAM = "duo_code";

        public const string DefaultConfigKeyPath = @"SOFTWARE\Duo Security\DuoOwa";

        /// <summary>
        /// Stays null until InitializeOnce opens the log, and also when opening fails with a
        /// SecurityException outside debug mode; LogEvent then writes only to the console.
        /// </summary>
        private static EventLog _eventLog;
        protected static DuoCookieEncoder _cookieEncoder;

        /// <summary>
        /// Read directly by GetUserAgentAdditions for the UPN and Exchange entries, so a derived
        /// class has to set it before that runs; the other members go through config.
        /// </summary>
        protected MachineConfiguration property_config;
        public abstract MachineConfiguration config { get; }

        /*
         * IHttpModule methods
         */
        public virtual void Init(HttpApplication application)
        {
            // IIS calls Init once per HttpApplication instance it creates, so this method runs
            // many times per process; only the locked block below is limited to the first call.
            LogBuilder log = new LogBuilder();
            log.AppendDebugLine("DuoIisHttpMod::Init called for  " + this.GetType().Name + " on server " + application.Server.MachineName);

            try
            {
                EventLogEntryType logEntryType = EventLogEntryType.Information;

                // The lock makes concurrent Init calls wait until the first one finishes
                // InitializeOnce, so no instance wires its request handler before _cookieEncoder
                // exists.
                lock (_initializationLock)
                {
                    if (!_initialized)
                    {
                        LogBuilder warnings = new LogBuilder();
                        InitializeOnce(application, warnings);
                        log.AppendDebugLine("Performing one-time module initialization for " + this.GetType().Name);

                        // A non-empty warnings builder raises the whole Init entry from
                        // Information to Warning; for example, an event log that could not be
                        // opened yields one warning line.
                        string warningsStr = warnings.ToString();
                        if (warningsStr.Length > 0)
                        {
                            log.AppendLine("One-time module initialization completed with warnings:");
                            log.Append(warningsStr);
                            logEntryType = EventLogEntryType.Warning;
                        }
                        else
                        {
                            log.AppendDebugLine("One-time module initialization succeeded for  " + this.GetType().Name);
                        }

                        _initialized = true;
                    }
                }

                // Done on every call and outside the lock, because each HttpApplication instance
                // needs its own handler subscription.
                InitializeApplicationEventHandlers(application);
                log.AppendDebugLine("DuoIisHttpMod::Init completed successfully for " + this.GetType().Name + " on server " + application.Server.MachineName);
                LogEvent(log, logEntryType);
            }
            catch (Exception e)
            {
                // The failure is logged and rethrown, so the module fails to start; if
                // InitializeOnce was the thrower, _initialized stays false.
                log.AppendLine(String.Format("Caught exception while initializing {0}:  {1}{2}", e.GetType().Name, e.Message, e.StackTrace));
                LogEvent(log, EventLogEntryType.Error);
                throw;
            }
        }

        // Per-application initialization -- will only be called once, regardless of how instances are shown in 
        // Global.asax or wherever this HttpModule may be declared.
        protected virtual void InitializeOnce(HttpApplication application, LogBuilder warnings)
        {
            try
            {
                // Creating an event source needs elevated rights; a SecurityException here or in
                // the EventLog constructor becomes a warning and is rethrown only when the
                // application runs with debugging enabled.
                if (!EventLog.Exists(EVENT_LOG)
                    || !EventLog.SourceExists(EVENT_SOURCE))
                {
                    EventLog.CreateEventSource(new EventSourceCreationData(EVENT_LOG, EVENT_SOURCE));
                }
                _eventLog = new EventLog(EVENT_LOG, ".", EVENT_SOURCE);
            }
            catch (SecurityException e)
            {
                warnings.AppendLine("Unable to open event log: " + e.Message);
                if (application.Context.IsDebuggingEnabled)
                {
                    throw;
                }
            }

            // These lines run even when the event log could not be opened, so the cookie encoder
            // is always created; derived InitializeOnce overrides call this base first and depend
            // on _cookieEncoder being set.
            Util.debugLogging = config.DebugLoggingEnabled;
            _cookieEncoder = new DuoCookieEncoder(config.AKeyBytes);
           
        }

        /// <summary>
        /// Builds key/value pairs appended to the outgoing client user agent. Exchange is added
        /// only for a non-empty version and is stripped to digits and dots, e.g. "Version 15.2"
        /// becomes "15.2".
        /// </summary>
        protected Dictionary<string, string> GetUserAgentAdditions()
        {
            Dictionary<string, string> userAgentAdditions = new Dictionary<string, string>();

            userAgentAdditions["FailOpen"] = config.FailOpen.ToString();

            userAgentAdditions["UPN"] = property_config.UseUpnUsername.ToString();
            if(property_config.ExchangeVersion.Length > 0)
            {
                userAgentAdditions["Exchange"] = Regex.Replace(property_config.ExchangeVersion, "[^0-9.]", "");
            }

            return userAgentAdditions;
        }

        public virtual string settingsKeyPath
        {
            get
            {
                return DefaultConfigKeyPath;
            }
        }

        protected virtual void InitializeApplicationEventHandlers(HttpApplication application)
        {
            application.PostAuthorizeRequest += new EventHandler(Application_PostAuthorizeRequest);
        }

        /// <summary>
        /// Runs after IIS has authorized the request, so context.User already reflects the upstream
        /// login. Logoff URLs go to OnLogoffAction, a null username means no check, and a valid
        /// second-factor cookie passes; anything else goes to DuoAuthenticateRequest.
        /// </summary>
        protected void Application_PostAuthorizeRequest(object source, EventArgs args)
        {
            HttpContext context = HttpContext.Current;
            LogBuilder log = new LogBuilder();
            try
            {
                // Keeps the value of the Authorization header, which can carry credentials, out of
                // the debug dump.
                var omittedHeaders = new[] { "Authorization" };
                LogContext(context, log, omittedHeaders);

                if (ShouldRequestedResourceLogOff(context, log))
                {
                    log.AppendDebugLine("Resource is a logoff URI");
                    OnLogoffAction(context, log);
                }
                else
                {
                    String username = GetUsernameIfAuthenticationRequired(context, log);

                    if (username != null)
                    {
                        log.AppendLine(string.Format("DuoIisHttpMod::Application_PostAuthorizeRequest: '{0}';\n", context.Request.Url));
                        if (IsDuoAuthenticatedRequest(context, username, log))
                        {
                            log.AppendLine("Duo MFA already completed.  Session updated.");

                            //URL rewrite the State and Duo Code Since the Duo Cookie is valid
                            String requestURI = context.Request.Url.GetLeftPart(UriPartial.Authority) + context.Request.RawUrl;
                            // After a successful return leg the cookie is already valid, so a URL
                            // still holding state and duo_code is redirected to itself without
                            // them. Redirect with endResponse true aborts the thread, which the
                            // ThreadAbortException catch below logs and rethrows.
                            if (HasStateAndDuoCode(requestURI, log))
                            {
                                String updatedURI = RemoveStateAndDuoCodeFromURLParameters(requestURI, log);
                                context.Response.Redirect(updatedURI, true);
                            }
                        }
                        else
                        {
                            log.AppendLine(string.Format("Calling DuoAuthenticateRequest for user: {0}\n", username));
                            DuoAuthenticateRequest(context, username, log);
                            log.AppendLine("Returned from DuoAuthenticateRequest");
                        }
                    }
                    else
                    {
                        log.AppendDebugLine("Authentication not required.");
                    }
                }

                // Reached only when no redirect ended the thread; the whole request trace goes out
                // as one event.
                LogEvent(log, EventLogEntryType.Information);
            }
            catch (System.Threading.ThreadAbortException)
            {
                // This just means that the response was ended before it would normally finish.
                // This happens in particular with file download responses, since IIS kills the
                // thread when it's done sending the binary data.
                // "In case you've unintentionally been implementing those calls with expectations
                // that they'll allow the request to end (if so, the likely exception would be
                // System.Threading.ThreadAbortException), such an assumption would be incorrect. The
                // exception message would likely read something along the lines of, "Thread was being
                // aborted", meaning the call merely aborts the current executing thread for the request,
                // preventing any further execution of the current request and will never allow it to in
                // fact end."
                // So if we encounter that now, then we're going to log the event, but let it bubble up
                // in case it wants to.
                LogEvent(log, EventLogEntryType.Information);
                throw;
            }
            catch (Exception e)
            {
                // Any other failure is logged as Error and rethrown, so an exception during the
                // check stops the request instead of letting it continue.
                log.AppendLine(String.Format("Caught exception while processing request: {0}", e));
                LogEvent(log, EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Header names are compared with ordinal, case-sensitive equality against omitHeaders; a
        /// null array omits nothing.
        /// </summary>
        protected virtual void LogContext(HttpContext context, LogBuilder log, string[] omitHeaders = null)
        {
            log.AppendDebugLine(String.Format("URL: '{0}'; ", context.Request.Url));
            log.AppendDebugLine(String.Format("Referrer: '{0}'", context.Request.UrlReferrer));
            log.AppendDebugLine(String.Format("Raw URL: '{0}'", context.Request.RawUrl));
            log.AppendDebugLine(String.Format("Client IP: {0}", Util.GetIpAddressFromContext(context)));
            log.AppendDebugLine("Received HTTP Headers:");
            foreach (string key in context.Request.Headers)
            {
                bool omit = false;
                if (omitHeaders != null)
                {
                    omit = Array.Exists(omitHeaders, value => key == value);
                }

                if (!omit)
                {
                    log.AppendDebugLine(String.Format("{0}: {1}", key, context.Request.Headers.Get(key)));
                }

            }
            log.AppendDebugLine("");
        }

        public virtual void Dispose()
        {
            // Nothing to do here because we don't hold any resources open
        }

        /// <summary>
        /// Returns null whenever no second factor applies. The resource allowlist is checked before
        /// the identity is read, and the user allowlist sees the canonicalized name. UPN
        /// translation happens last, so both allowlists compare against the untranslated name.
        /// </summary>
        protected virtual String GetUsernameIfAuthenticationRequired(HttpContext context, LogBuilder log)
        {

            if (IsRequestedResourceAllowlisted(context, log))
            {
                log.AppendDebugLine("GetUsernameIfAuthenticationRequired call to IsRequestedResourceAllowlisted returns true.  Returning null");
                return null;
            }

            String username = GetAuthenticatedUsername(context, log);
            if (username == null)
            {
                log.AppendDebugLine("GetUsernameIfAuthenticationRequired call to GetAuthenticatedUsername returned null.  Returning null");
                return null;
            }

            if (IsUserAllowlisted(context, username, log))
            {
                log.AppendDebugLine("GetUsernameIfAuthenticationRequired call to IsUserAllowlisted returned true.  Returning null");
                return null;
            }

            if (config.UseUpnUsername)
            {
                log.AppendDebugLine(String.Format("GetUsernameIfAuthenticationRequired config.UseUpnUsername is true.  Returning GetUpnUsername for {0}", username));
                return GetUpnUsername(username, log);
            }

            log.AppendDebugLine(String.Format("GetUsernameIfAuthenticationRequired returning {0}", username));
            return username;
        }

        protected virtual void OnLogoffAction(HttpContext context, LogBuilder log)
        {
        }

        /// <summary>
        /// The default hooks exempt nothing and detect no logoff; derived modules override them to
        /// exempt URLs or users, or to recognize logoff pages.
        /// </summary>
        protected virtual bool IsRequestedResourceAllowlisted(HttpContext context, LogBuilder log)
        {
            return false;
        }

        protected virtual bool ShouldRequestedResourceLogOff(HttpContext context, LogBuilder log)
        {
            return false;
        }

        protected virtual bool IsUserAllowlisted(HttpContext context, String username, LogBuilder log)
        {
            return false;
        }

        protected abstract bool IsDuoAuthenticatedRequest(HttpContext context, String username, LogBuilder log);

        protected abstract bool DuoAuthenticateRequest(HttpContext context, String username, LogBuilder log);

        protected virtual bool HasStateAndDuoCode(String url, LogBuilder log)
        {
            log.AppendDebugLine(string.Format("Checking if url has State and Duo Code: '{0}';", url));
            // Both parameters must be non-empty, so a URL with only state, or with duo_code= and
            // no value, returns false.
            Uri requestURI = new Uri(url);
            NameValueCollection parameters = HttpUtility.ParseQueryString(requestURI.Query);

            bool hasState= !string.IsNullOrEmpty(parameters[STATE_PARAM]);
            bool hasDuoCode = !string.IsNullOrEmpty(parameters[DUO_CODE_PARAM]);

            return (hasState && hasDuoCode);
        }

        protected virtual String RemoveStateAndDuoCodeFromURLParameters(String url, LogBuilder log)
        {
            Uri requestURI = new Uri(url);
            NameValueCollection parameters = HttpUtility.ParseQueryString(requestURI.Query);
            parameters.Remove(STATE_PARAM);
            parameters.Remove(DUO_CODE_PARAM);

            String updatedURI = requestURI.GetLeftPart(UriPartial.Path);
            if (parameters.HasKeys())
            {
                updatedURI = updatedURI + "?" + parameters.ToString();
            }
            log.AppendLine(String.Format("Removing State and Duo Code from url. New Url '{0}';", updatedURI));
            return updatedURI;
        }

        protected String GetAuthenticatedUsername(HttpContext context, LogBuilder log)
        {
            // Anonymous or missing identities yield null, which the caller treats as no check
            // needed; an authenticated name is canonicalized by Util before use.
            if (context.User == null || context.User.Identity == null)
            {
                log.AppendDebugLine("User is null or user identity is null; resource not protected");
                return null;
            }
            if (!context.User.Identity.IsAuthenticated)
            {
                log.AppendDebugLine("User is not authenticated; resource not protected");
                return null;
            }

            return Util.CanonicalizeUsername(context.User.Identity.Name);
        }


        public static void ParseExactUsernameDomain(string logonuserUsername, string logonuserDomain, out string exactUsername, out string exactDomain)
        {
            string userDomain = "";
            exactUsername = "";
            exactDomain = "";

            if (logonuserDomain != null)
            {
                exactDomain = logonuserDomain;
            }
            // the httpcontext returns something like "DOMAINNAME\USERNAME."  parse it into User and Domain pieces
            if (logonuserUsername != null)
            {
                int slashPosition = -1, atPosition = -1;

                // support for "DOMAINNAME\USERNAME" style names
                slashPosition = logonuserUsername.IndexOf('\\');

                // support for "USERNAME@DOMAINNAME" style names
                atPosition = logonuserUsername.IndexOf('@');

                if (atPosition == -1 && slashPosition != -1)
                {
                    exactUsername = logonuserUsername.Substring(slashPosition + 1);
                    userDomain = logonuserUsername.Substring(0, slashPosition);
                }
                else if (atPosition != -1 && slashPosition == -1)
                {
                    exactUsername = logonuserUsername.Substring(0, atPosition);
                    userDomain = logonuserUsername.Substring(atPosition + 1);
                }
                else if (atPosition != -1 && slashPosition != -1)
                {
                    if (slashPosition < atPosition)
                    {
                        exactUsername = logonuserUsername.Substring(slashPosition + 1);
                        userDomain = logonuserUsername.Substring(0, slashPosition);
                    }
                    else
                    {
                        exactUsername = logonuserUsername.Substring(0, atPosition);
                        userDomain = logonuserUsername.Substring(atPosition + 1);
                    }
                }
                else
                {
                    exactUsername = logonuserUsername;
                }
            }

            // if the domain name wasn't already populated by the HttpContext information, then use the parsed value
            if (exactDomain.Length == 0)
            {
                exactDomain = userDomain;
            }
        }

        /// <summary>
        /// Resolves a short domain name to its DNS name through Active Directory. If the named
        /// domain is not found, the domain from Domain.GetCurrentDomain is used instead. A
        /// DirectoryServicesCOMException makes it return null, while other exceptions propagate.
        /// </summary>
        public static String GetFdqnFromDomain(String friendlyDomainName, LogBuilder log)
        {
            try {

                Domain domain;
                try
                {
                    // get the context of the current AD domain
                    domain = Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, friendlyDomainName));
                }
                catch(ActiveDirectoryObjectNotFoundException)
                {
                    // Handle ActiveDirectoryObjectNotFoundException by getting the current domain
                    log.AppendDebugLine("GetFdqnFromDomain (handle exception ActiveDirectoryObjectNotFoundException).  Using GetCurrentDomain()");
                    domain = Domain.GetCurrentDomain();
                }
                
                // The Domain object is disposed once its Name has been read.
                using (domain)
                {
                    log.AppendDebugLine(String.Format("Translated FriendlyDomain using: {0} to FQDN: {1}", friendlyDomainName, domain.Name));
                    return domain.Name;
                }
            }
            catch (DirectoryServicesCOMException ex)
            {
                log.AppendLine(string.Format("Failed to determine FQDN from FriendlyDomain {0}\nError:\n{1}", friendlyDomainName, ex.Message));
                return null;
            }
        }

        /// <summary>
        /// Turns a dotted DNS name into an LDAP base DN, e.g. corp.example.com becomes
        /// DC=corp,DC=example,DC=com; no comma follows the last component.
        /// </summary>
        private static string GenerateBaseDN(string fqdn, LogBuilder log)
        {
            StringBuilder baseDN = new StringBuilder();
            string[] split = fqdn.Split('.');
            for (int i = 0; i < split.Length; i++)
            {
                string comp = split[i];

                baseDN.Append(string.Format("DC={0}", comp));
                if (i < split.Length - 1)
                {
                    baseDN.Append(",");
                }
            }
            log.AppendDebugLine(string.Format("Parsed FQDN: {0} into Base DN: {1}", fqdn, baseDN.ToString()));
            return baseDN.ToString();
        }

        private static String GetUpnUsername(String origUsername, LogBuilder log)
        {
            log.AppendDebugLine(string.Format("Duo has been configured for UPN username format. Translating from: {0}", origUsername));
            string exactUsername = "";
            string exactDomain = "";
            // An empty domain argument means the domain is taken from the name itself.
            ParseExactUsernameDomain(origUsername, "", out exactUsername, out exactDomain);
            log.AppendDebugLine(string.Format("Split into user = {0}; domain = {1}", exactUsername, exactDomain));

            string fqdn = GetFdqnFromDomain(exactDomain, log);
            string baseDn = GenerateBaseDN(fqdn, log);
            using (var searchcontext = new PrincipalContext(ContextType.Domain, fqdn, baseDn))
            {
                using (UserPrincipal up = UserPrincipal.FindByIdentity(searchcontext, origUsername))
                {
                    if(up != null)
                    {
                        return up.UserPrincipalName;
                    } else
                    {
                        string msg = "Failed to lookup UPN tied using original username: " + origUsername;
                        msg += "\nFalling back to SamAccountName";
                        log.AppendDebugLine(msg);
                        LogEvent(log, EventLogEntryType.Error);

                        return origUsername;
                    }
                }
            }
        }

        /// <summary>
        /// Empty text writes nothing. Other text goes to the console and, once _eventLog is open,
        /// to the event log with the given entry type; before InitializeOnce, or after a failed
        /// open, only the console receives it.
        /// </summary>
        public static void LogEvent(LogBuilder log, EventLogEntryType type)
        {
            LogEvent(log.ToString(), type);
        }

        public static void LogEvent(string logString, EventLogEntryType type)
        {
            if (logString.Length > 0)
            {
                Console.Write(logString);
                if (_eventLog != null)
                {
                    _eventLog.WriteEntry(logString, type);
                }
            }
        }

        /// <summary>
        /// Strips the application's virtual path prefix, e.g. Path /owa/auth/logon.aspx under
        /// ApplicationPath /owa gives /auth/logon.aspx.
        /// </summary>
        protected virtual String GetRequestedResourceRelativeToApplication(HttpContext context)
        {
            return context.Request.Path.Substring(context.Request.ApplicationPath.Length);
        }
    }
}
