using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Duo.Tests
{
    /// <summary>
    /// The site as site/start runs it, set up by the example with the given settings on top of the
    /// usual ones; talked to over HTTP, cookies by hand, redirects not followed.
    /// </summary>
    public class Site : IDisposable
    {
        public const string Url = "http://127.0.0.1:8080/";
        public const string AKey = "0123456789abcdef0123456789abcdef01234567";
        private const string ClientId = "DIXXXXXXXXXXXXXXXXXX";
        private const string ClientSecret = "abcdefghijabcdefghijabcdefghijabcdefghij";

        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
        private readonly Process _start;

        public Site(params string[] settings)
        {
            Hive.RunExample(new[] { "Host=127.0.0.1:8081", "Client_Id=" + ClientId, "Client_Secret=" + ClientSecret, "akey=" + AKey,
                "failOpen=false", "enableInsecureRequests=true", "insecureConnectionTrustedHosts=127.0.0.1" }.Concat(settings).ToArray());
            _start = Hive.Run(String.Format("site/start {0} {1} >{2}/site.log 2>&1", ClientId, ClientSecret, Hive.Folder));
            Hive.WaitForPort(8081);
            Hive.WaitForPort(9000);
            Hive.WaitForPort(8080);
            Get(Url);
        }

        public void Dispose()
        {
            Process.Start("kill", _start.Id.ToString()).WaitForExit();
            _start.WaitForExit();
        }

        public static HttpResponseMessage Get(string url, string user = null, string cookie = null)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
            if (user != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":x")));
            }
            if (cookie != null)
            {
                request.Headers.TryAddWithoutValidation("Cookie", DuoBakery.COOKIE_NAME + "=" + cookie);
            }
            return Http.SendAsync(request).Result;
        }

        /// <summary>
        /// The module's Set-Cookie header, or null when it set none.
        /// </summary>
        public static string SetCookie(HttpResponseMessage response)
        {
            return response.Headers.Where(header => header.Key == "Set-Cookie").SelectMany(header => header.Value)
                .FirstOrDefault(value => value.StartsWith(DuoBakery.COOKIE_NAME + "="));
        }

        public static string CookieValue(HttpResponseMessage response)
        {
            return SetCookie(response).Split(';')[0].Substring(DuoBakery.COOKIE_NAME.Length + 1);
        }

        /// <summary>
        /// Runs the whole sign-in: returns the URL the service sent the user back to and the cookie.
        /// </summary>
        public static Tuple<string, string> SignIn(string user)
        {
            HttpResponseMessage toService = Get(Url, user);
            string back = Get(toService.Headers.Location.AbsoluteUri).Headers.Location.AbsoluteUri;
            return Tuple.Create(back, CookieValue(Get(back, user)));
        }
    }
}
