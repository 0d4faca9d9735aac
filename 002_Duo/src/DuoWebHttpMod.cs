/*
 * Implements the second-factor step with a signed cookie and the Duo Universal client. A request
 * with a valid cookie has it set again. Otherwise the first leg stores a random state mapped to
 * the current URL in HttpRuntime.Cache and redirects to the Duo prompt. The return leg looks that
 * state up, exchanges duo_code for a result, sets the cookie and deletes the state. A failed
 * health check either lets the user in with a cookie when FailOpen is set or throws.
 */
using System;
using System.Web;
using System.Net;
using System.Reflection;
using System.Diagnostics;
using System.Threading.Tasks;
using DuoUniversal;
using static DuoUniversal.Client;

namespace Duo
{
    public abstract class DuoWebHttpMod : DuoBaseHttpMod
    {
        /// <summary>
        /// Lifetime of a state entry: 10 * 60 = 600 seconds, absolute, so a return leg arriving
        /// more than ten minutes after the redirect finds no cached URL and fails.
        /// </summary>
        internal const long CACHE_ITEM_EXPIRATION_SECONDS = 10 * 60;

        /// <summary>
        /// Created once in InitializeOnce from the base class's cookie encoder and shared by all
        /// instances; it issues, checks and clears the second-factor cookie.
        /// </summary>
        protected static DuoBakery _bakery;

        protected override void InitializeOnce(HttpApplication application, LogBuilder warnings)
        {
            base.InitializeOnce(application, warnings);
            _bakery = new DuoBakery(_cookieEncoder);
            _bakery.permitInsecureConnectionFromTrustedHost = config.enableInsecureRequests;
            _bakery.insecureConnectionTrustedHosts = config.insecureConnectionTrustedHosts;
        }

        /// <summary>
        /// A verified cookie is set again on each passing request.
        /// </summary>
        protected override bool IsDuoAuthenticatedRequest(HttpContext context, String username, LogBuilder log)
        {
            if (_bakery.VerifyRequest(context, username, log))
            {
                _bakery.SetCookie(context, username);
                return true;
            }
            return false;
        }

        /// <summary>
        /// On the return leg the cached URL from the first leg is used, so both legs build the
        /// client with the same redirect URI; otherwise the current request's full URL, including
        /// its query, is used.
        /// </summary>
        protected virtual string GetDuoClientURL(string cacheURL, HttpContext context)
        {
            if( cacheURL == null) {
                HttpRequest request = context.Request;
                return request.Url.Scheme + "://" + request.Url.Authority + request.RawUrl;
            }

            return cacheURL;
        }

        protected override bool DuoAuthenticateRequest(HttpContext context, String username, LogBuilder log)
        {
            log.AppendDebugLine("Entering DuoWebHttpMod.DuoAuthenticateRequest");
            try
            {
                HttpRequest request = context.Request;

                //
                // Step 1 If we are getting the state we need to validate it and then exit silently
                // (finish the preauth request and return true)
                //
                string state = GetParameterValue(request, STATE_PARAM);

                // A state that is absent, expired or already removed gives a null cacheURL; when a
                // state parameter is present, that leads to the exception below.
                string cacheURL = (state == null) ? null : GetFromCache(state);
                string clientURL = GetDuoClientURL(cacheURL, context);

                log.AppendDebugLine("DuoAuthenticateRequest creating client with URL: " + clientURL);
                //
                // Check to see if we can reach the Duo Server
                // 
                Client duoClient = GetDuoClient(clientURL, log);
                // The health check runs before either leg, so FailOpen can also admit a user in
                // the middle of the return leg.
                if (!DoHealthCheck(duoClient))
                {
                    if (config.FailOpen)
                    {
                        LogEvent("DuoAuthenticateRequest DoHealthCheck failed.  Allowing connection because FailOpen setting is true.", EventLogEntryType.Warning);
                        log.AppendDebugLine("DuoAuthenticateRequest DoHealthCheck failed.  Access allowed for user " + username + " after failed health check because FailOpen setting is true");
                        AddCookie(context, username);
                        return true;
                    }
                    else
                    {
                        throw new DuoException("DuoHealthCheck failed");
                    }
                }

                if (state != null)
                {
                    log.AppendDebugLine("DuoWebHttpMod.State parameter: " + state);

                    // throw an exception if the cacheURL is null
                    if (cacheURL == null)
                        throw new DuoException("Invalid state parameter.  Authorization could not be completed.");

                
                    // Get the parameter from DUO's authorization process
                    string code = GetParameterValue(request, DUO_CODE_PARAM);
                    if (code == null)
                        throw new ArgumentNullException(DUO_CODE_PARAM);

                    log.AppendDebugLine("Before DuoWebHttpMod.ExchangeAuthorizationCodeFor2faResult ");
                    IdToken idToken = ExchangeAuthorizationCodeFor2faResult(duoClient, code, username);
                    AddCookie(context, username);
                    // Removing the state after success means the same state and code cannot
                    // complete this leg a second time.
                    RemoveFromCache(state);
                    log.AppendDebugLine("After DuoWebHttpMod.ExchangeAuthorizationCodeFor2faResult token: " + idToken);
                    return true;
                }
                else
                {
                    //
                    // Step 2 Okay if we are not given the state at first we redirect to Duo
                    //

                    // generate a state parameter that the Duo server will return
                    state = GenerateState();
                    
                    // save the state in a cache with a unique key that maps to the rest of the query 
                    // string given by the HttpRequest.
                    AddItemToCache(state, clientURL);

                    // this will go off to Duo Server and then come back here with the parameters filled out
                    string redirectURL = GetDuoRequestUrl(duoClient, username, state);
                    log.AppendDebugLine("DuoAuthenticateRequest about to redirect.  user: " + username + " state: " + state + " redirectURL: " + redirectURL);

                    // Redirect with endResponse false avoids a ThreadAbortException;
                    // CompleteRequest then skips the rest of the pipeline, and the method falls
                    // through to return false.
                    DoRedirect(context, redirectURL);
                    
                    // end the request
                    CompleteRequest(context);
                }
            }
            catch (Exception e)
            {
                log.AppendLine(String.Format("Caught exception while processing request: {0}", e));
                LogEvent(log, EventLogEntryType.Error);
                throw;
            }
            log.AppendDebugLine("Exiting DuoWebHttpMod.DuoAuthenticateRequest");
            return false;
        }

        protected override void OnLogoffAction(HttpContext context, LogBuilder log)
        {
            _bakery.ClearCookie(context);
        }

        protected virtual void AddCookie(HttpContext context, string userName)
        {
            _bakery.SetCookie(context, userName);
        }

        protected virtual IdToken ExchangeAuthorizationCodeFor2faResult(Client duoClient, string code, string username)
        {
            // Task.Run moves the async call to the thread pool before blocking on Result, so the
            // continuation does not need the ASP.NET request context; failures surface wrapped in
            // an AggregateException.
            return Task.Run(async () => await duoClient.ExchangeAuthorizationCodeFor2faResult(code, username)).Result;
        }

        protected virtual bool DoHealthCheck(Client duoClient)
        {
            return Task.Run(async () => await duoClient.DoHealthCheck(config.FailOpen)).Result;
        }

        protected Client GetDuoClient(string redirectUri, LogBuilder log)
        {
            // The assembly name and version form the user agent app, with GetUserAgentAdditions
            // appended; the client secret is stored protected and is unprotected here just before
            // the client is built.
            string productName = Assembly.GetExecutingAssembly().GetName().Name;
            string productVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string userAgentAdditions = DuoApi.FormatUserAgent(string.Format("{0}/{1}", productName, productVersion), GetUserAgentAdditions());
            IWebProxy wp = GetWebProxy();
            
            log.AppendDebugLine("Product: " + productName + " Version: " + productVersion + " userAgentAdditions: "+userAgentAdditions+" clientId: " + config.ClientId + " RedirectUri: " + redirectUri+" Web Proxy: " + wp);

            string clientSecret = DuoUtil.UnProtectRegistryValue(config.ClientSecret, new DuoSecretProtection());

            return new ClientBuilder(config.ClientId, clientSecret, config.Host, redirectUri)
                .CustomizeUserAgentApp(productName, productVersion)
                .AppendToUserAgent(userAgentAdditions)
                .UseHttpProxy(wp)
                .UseDuoCodeAttribute()
                .Build();
        }

        protected virtual void DoRedirect(HttpContext context, string redirectUrl)
        {
            context.Response.Redirect(redirectUrl, false);
        }

        protected virtual string GetDuoRequestUrl(Client duoClient, string username, string state)
        {
            return duoClient.GenerateAuthUri(username, state);
        }

        protected virtual void CompleteRequest(HttpContext context)
        {
            context.ApplicationInstance.CompleteRequest();
        }

        protected virtual IWebProxy GetWebProxy()
        {
            return DuoApi.GetWinhttpProxy();
        }

        private void AddItemToCache(string state, string uri)
        {
            // Absolute expiry from DateTime.Now with no sliding window, so reading an entry does
            // not extend its life.
            HttpRuntime.Cache.Insert(state,
                                     uri,
                                     null,
                                     DateTime.Now.AddSeconds(CACHE_ITEM_EXPIRATION_SECONDS),
                                     System.Web.Caching.Cache.NoSlidingExpiration);
        }

        private void RemoveFromCache(string state)
        {
            HttpRuntime.Cache.Remove(state);
        }

        private string GetFromCache(string state)
        {
            // A missing or expired key returns null, which DuoAuthenticateRequest treats as an
            // invalid state.
            return (string)HttpRuntime.Cache[state];
        }

        private string GetParameterValue(HttpRequest request, string parameterName)
        {
            // request.Params merges the query string, form, cookies and server variables. A name
            // that is absent from all of them, or given more than once, returns null; e.g.
            // ?state=a&state=b yields two values and therefore null.
            string[] values = request.Params.GetValues(parameterName);
            // this should always have 1 value
            if (values != null && values.Length == 1)
                return values[0];

            return null;
        }

    }
}
