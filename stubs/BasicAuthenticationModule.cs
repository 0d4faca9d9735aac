// Stand-in for IIS Windows authentication: takes the user named in an "Authorization: Basic" header
// as signed in, without checking the password, so the module sees context.User as under IIS.
using System;
using System.Security.Principal;
using System.Text;
using System.Web;

namespace Duo
{
    public class BasicAuthenticationModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.AuthenticateRequest += OnAuthenticateRequest;
        }

        private void OnAuthenticateRequest(object source, EventArgs args)
        {
            HttpContext context = ((HttpApplication)source).Context;
            string header = context.Request.Headers["Authorization"];
            if (header != null && header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                string credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
                string username = credentials.Split(':')[0];
                context.User = new GenericPrincipal(new GenericIdentity(username, "Basic"), new string[0]);
            }
        }

        public void Dispose()
        {
        }
    }
}
