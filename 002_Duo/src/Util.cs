/*
 * Process-wide debug switch that LogBuilder reads, plus helpers for the client address and a
 * trimmed, lower-cased username.
 */
using System.Web;

namespace Duo
{
    public static class Util
    {
        public static bool debugLogging = false;

        public static string GetIpAddressFromContext(HttpContext context)
        {
            return context.Request.UserHostAddress;
        }

        public static string CanonicalizeUsername(string username)
        {
            return username.Trim().ToLowerInvariant();
        }
    }
}
