// Stand-in for IIS's own Windows/Basic sign-in, which the example host (Mono behind nginx) does
// not have. It takes the user named in an HTTP Basic header as signed in, without checking the
// password, and leaves every other request anonymous, as IIS does. List it before the Valnovan
// module in web.config.
using System;
using System.Security.Principal;
using System.Text;
using System.Web;

namespace Valnovan
{
    public class IisSignInModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.AuthenticateRequest += OnAuthenticateRequest;
        }

        private void OnAuthenticateRequest(object source, EventArgs args)
        {
            HttpContext context = ((HttpApplication)source).Context;
            string name = "";
            string authorization = context.Request.Headers["Authorization"];
            if (authorization != null && authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                string credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim()));
                name = credentials.Split(':')[0];
            }
            context.User = new GenericPrincipal(new GenericIdentity(name, name.Length == 0 ? "" : "Basic"), new string[0]);
        }

        public void Dispose()
        {
        }
    }
}
