// Stand-in for the two helpers of the sign-in service's API library that the module calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Duo
{
    public static class DuoApi
    {
        public static string FormatUserAgent(string productAndVersion, Dictionary<string, string> additions)
        {
            return String.Format("{0} ({1})", productAndVersion, String.Join("; ", additions.Select(a => a.Key + "=" + a.Value)));
        }

        public static IWebProxy GetWinhttpProxy()
        {
            return WebRequest.GetSystemWebProxy();
        }
    }
}
