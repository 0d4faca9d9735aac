// Stand-in for the sign-in service's client library, which no package registry serves. It holds only
// the members this project calls, and speaks plain HTTP to the stand-in service in stubs/service.py.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;

namespace DuoUniversal
{
    public class DuoException : Exception
    {
        public DuoException(string message) : base(message)
        {
        }
    }

    public class IdToken
    {
        public IdToken(string username)
        {
            Username = username;
        }

        public string Username { get; private set; }

        public override string ToString()
        {
            return String.Format("IdToken for {0}", Username);
        }
    }

    public class ClientBuilder
    {
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly string _host;
        private readonly string _redirectUri;
        private string _userAgent = typeof(ClientBuilder).Assembly.GetName().Name;
        private IWebProxy _proxy;
        private bool _useDuoCodeAttribute;

        public ClientBuilder(string clientId, string clientSecret, string host, string redirectUri)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
            _host = host;
            _redirectUri = redirectUri;
        }

        public ClientBuilder CustomizeUserAgentApp(string appName, string appVersion)
        {
            _userAgent = String.Format("{0}/{1}", appName, appVersion);
            return this;
        }

        public ClientBuilder AppendToUserAgent(string addition)
        {
            _userAgent = String.Format("{0} {1}", _userAgent, addition);
            return this;
        }

        public ClientBuilder UseHttpProxy(IWebProxy proxy)
        {
            _proxy = proxy;
            return this;
        }

        public ClientBuilder UseDuoCodeAttribute()
        {
            _useDuoCodeAttribute = true;
            return this;
        }

        public Client Build()
        {
            return new Client(_clientId, _clientSecret, new Uri("http://" + _host), _redirectUri, _userAgent, _proxy, _useDuoCodeAttribute);
        }
    }

    public class Client
    {
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly Uri _baseUri;
        private readonly string _redirectUri;
        private readonly string _userAgent;
        private readonly IWebProxy _proxy;
        private readonly bool _useDuoCodeAttribute;

        internal Client(string clientId, string clientSecret, Uri baseUri, string redirectUri, string userAgent, IWebProxy proxy, bool useDuoCodeAttribute)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
            _baseUri = baseUri;
            _redirectUri = redirectUri;
            _userAgent = userAgent;
            _proxy = proxy;
            _useDuoCodeAttribute = useDuoCodeAttribute;
        }

        public static string GenerateState()
        {
            byte[] bytes = new byte[24];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// The real library packs these parameters into a signed JWT sent as a single request
        /// parameter. This stub puts them in the query string in the clear.
        /// </summary>
        public string GenerateAuthUri(string username, string state)
        {
            return String.Format("{0}?client_id={1}&redirect_uri={2}&state={3}&duo_uname={4}&use_duo_code_attribute={5}",
                new Uri(_baseUri, "/oauth/v1/authorize"),
                HttpUtility.UrlEncode(_clientId),
                HttpUtility.UrlEncode(_redirectUri),
                HttpUtility.UrlEncode(state),
                HttpUtility.UrlEncode(username),
                _useDuoCodeAttribute ? "true" : "false");
        }

        public async Task<bool> DoHealthCheck(bool handleException = false)
        {
            try
            {
                using (HttpResponseMessage response = await Post("/oauth/v1/health_check", ProofOfSecret()))
                {
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (Exception) when (handleException)
            {
                return false;
            }
        }

        /// <summary>
        /// The real library verifies a signed id_token JWT and its claims. This stub reads
        /// preferred_username from plain JSON and checks only that it equals the given username.
        /// </summary>
        public async Task<IdToken> ExchangeAuthorizationCodeFor2faResult(string code, string username)
        {
            Dictionary<string, string> form = ProofOfSecret();
            form["code"] = code;
            form["redirect_uri"] = _redirectUri;
            using (HttpResponseMessage response = await Post("/oauth/v1/token", form))
            {
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new DuoException(String.Format("The code was refused: {0}", response.StatusCode));
                }
                string body = await response.Content.ReadAsStringAsync();
                Dictionary<string, object> token = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);
                string tokenUsername = token["preferred_username"] as string;
                if (tokenUsername != username)
                {
                    throw new DuoException(String.Format("The code was issued for {0}, not {1}", tokenUsername, username));
                }
                return new IdToken(tokenUsername);
            }
        }

        /// <summary>
        /// The real client sends a client_assertion JWT signed with the secret. Here the assertion
        /// is an HMAC of the client ID, which is the same on every request.
        /// </summary>
        private Dictionary<string, string> ProofOfSecret()
        {
            using (HMACSHA512 hmac = new HMACSHA512(Encoding.UTF8.GetBytes(_clientSecret)))
            {
                byte[] assertion = hmac.ComputeHash(Encoding.UTF8.GetBytes(_clientId));
                return new Dictionary<string, string>
                {
                    { "client_id", _clientId },
                    { "client_assertion", BitConverter.ToString(assertion).Replace("-", "").ToLowerInvariant() },
                };
            }
        }

        private async Task<HttpResponseMessage> Post(string path, Dictionary<string, string> form)
        {
            HttpClientHandler handler = new HttpClientHandler { Proxy = _proxy, UseProxy = _proxy != null };
            using (HttpClient http = new HttpClient(handler))
            {
                http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", _userAgent);
                return await http.PostAsync(new Uri(_baseUri, path), new FormUrlEncodedContent(form));
            }
        }
    }
}
