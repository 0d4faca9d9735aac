/*
 * After a finished second step, SetCookie leaves a signed cookie that holds the user and an expiry
 * eight hours ahead. A later request passes only when the cookie is intact, names the same user
 * and is unexpired. Plain-HTTP requests count only when insecure connections are permitted and the
 * client address is in the trusted list.
 */
using System;
using System.Web;

namespace Duo
{
    /// <summary>
    /// Issues and checks the signed cookie that marks a user's finished second step.
    /// </summary>
    public class DuoBakery
    {
        public const string COOKIE_NAME = "duo_second_step";
        public const long COOKIE_LIFETIME_SECONDS = 8 * 60 * 60;

        public bool permitInsecureConnectionFromTrustedHost = false;
        public string[] insecureConnectionTrustedHosts = new string[0];

        private readonly DuoCookieEncoder _encoder;

        public DuoBakery(DuoCookieEncoder encoder)
        {
            _encoder = encoder;
        }

        public void SetCookie(HttpContext context, string user)
        {
            long expiry = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + COOKIE_LIFETIME_SECONDS;
            // DateTime.MinValue leaves off the Expires attribute, so the browser keeps the cookie
            // only for its session, while the signed expiry inside enforces the eight hours.
            Bake(context, _encoder.Encode(String.Format("{0}|{1}", user, expiry)), DateTime.MinValue);
        }

        public void ClearCookie(HttpContext context)
        {
            Bake(context, "", DateTime.UtcNow.AddDays(-1));
        }

        public bool VerifyRequest(HttpContext context, string user, LogBuilder log)
        {
            if (!IsAcceptedConnection(context))
            {
                log.AppendDebugLine("Cookie ignored: plain HTTP is not permitted from this client");
                return false;
            }
            HttpCookie cookie = context.Request.Cookies[COOKIE_NAME];
            string value = cookie == null ? null : _encoder.Decode(cookie.Value);
            if (value == null)
            {
                log.AppendDebugLine("No validly signed cookie");
                return false;
            }
            // The last bar splits off the expiry, so a user name that contains a bar still
            // compares whole: "a|b|1700000000" gives the user "a|b".
            int separator = value.LastIndexOf('|');
            long expiry;
            if (value.Substring(0, separator) != user
                || !long.TryParse(value.Substring(separator + 1), out expiry)
                || expiry < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            {
                log.AppendDebugLine(String.Format("Cookie is not for {0} or has expired", user));
                return false;
            }
            return true;
        }

        private void Bake(HttpContext context, string value, DateTime expires)
        {
            HttpCookie cookie = new HttpCookie(COOKIE_NAME, value);
            cookie.HttpOnly = true;
            cookie.Path = "/";
            cookie.Expires = expires;
            // Over plain HTTP from a trusted host the cookie stays non-Secure so the browser
            // returns it. From any other plain-HTTP client it is marked Secure, so it never comes
            // back over HTTP.
            cookie.Secure = context.Request.IsSecureConnection || !IsAcceptedConnection(context);
            context.Response.Cookies.Set(cookie);
        }

        private bool IsAcceptedConnection(HttpContext context)
        {
            // Array.IndexOf needs an exact, case-sensitive match of the address string, and the
            // empty default list matches nothing.
            return context.Request.IsSecureConnection
                || (permitInsecureConnectionFromTrustedHost
                    && Array.IndexOf(insecureConnectionTrustedHosts, Util.GetIpAddressFromContext(context)) >= 0);
        }
    }
}
