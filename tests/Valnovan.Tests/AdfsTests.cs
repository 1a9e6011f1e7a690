/*
 * Drives the running example host's sign-in result page over HTTP, checking that the token form is
 * held back until the second factor is passed and sent intact once a matching session cookie is
 * shown. It also calls the module's private username extractor by reflection on HTML built here.
 * The request tests share one host from the web host collection, so each test gets its own cookie
 * from PassSecondFactor and reuses it within that test. The extractor tests build WS-Federation
 * pages with the Claim and WsFederation helpers and SAML 2.0 pages inline, and need no host.
 */
using System;
using System.Reflection;
using System.Text;
using System.Web;
using Xunit;

namespace Valnovan.Tests
{
    /// <summary>
    /// ValnovanAdfsMod on the example host's AD FS sign-in result page (/adfs/ls).
    /// </summary>
    [Collection("web host")]
    public class AdfsTests
    {
        /// <summary>
        /// Assigned from the collection's WebHostFixture, which therefore must be an ExampleHost or
        /// convert to one.
        /// </summary>
        private readonly ExampleHost _host;

        public AdfsTests(WebHostFixture host)
        {
            _host = host;
        }

        [Fact]
        public void WsFederationTokenPageIsHeldUntilTheSecondFactor()
        {
            // With no cookie, the token page is answered with a 302 to the second-factor page and
            // a params query, and the body must not carry the wresult token.
            ExampleHost.Reply held = _host.Get("/adfs/ls/index.aspx", "alice");
            Assert.Equal(302, held.Status);
            // Location may be relative, so it is resolved against a fixed base before its path and
            // query are compared.
            Assert.StartsWith("/adfs/ls/valnovan/valnovan.aspx?params=", new Uri(new Uri("https://localhost/"), held.Location).PathAndQuery);
            Assert.DoesNotContain("wresult", held.Body);

            // PassSecondFactor follows that redirect for the same user, and Cookie picks the
            // valnovan-sid value its reply sets, for sending on the next request.
            string cookie = _host.PassSecondFactor("/adfs/ls/index.aspx", "alice").Cookie;
            ExampleHost.Reply page = _host.Get("/adfs/ls/index.aspx", "alice", cookie);
            Assert.Equal(200, page.Status);
            Assert.Contains("name=\"wresult\"", page.Body);
            // Checks that the released page reaches its closing form, body and html tags.
            Assert.Contains("</form></body></html>", page.Body);

            // The cookie was issued for one user; sent with another user's credentials it is not
            // accepted and the page is held again.
            Assert.Equal(302, _host.Get("/adfs/ls/index.aspx", "bob", cookie).Status);
        }

        [Fact]
        public void Saml2ResponseIsHeldForItsNameId()
        {
            // saml=1 makes the host answer with a SAMLResponse form, which is held with no cookie
            // just like the WS-Federation one.
            Assert.Equal(302, _host.Get("/adfs/ls/index.aspx?saml=1", "alice").Status);
            // The cookie comes from the plain page and is accepted for the SAML page because the
            // user in the response matches it.
            string cookie = _host.PassSecondFactor("/adfs/ls/index.aspx", "alice").Cookie;
            ExampleHost.Reply page = _host.Get("/adfs/ls/index.aspx?saml=1", "alice", cookie);
            Assert.Equal(200, page.Status);
            Assert.Contains("name=\"SAMLResponse\"", page.Body);
        }

        [Fact]
        public void SignOutClearsTheCookieAndPassesThePage()
        {
            // A wsignout1.0 request is not held even without a cookie: it gets a 200 with the
            // page, and an empty valnovan-sid that clears the cookie.
            ExampleHost.Reply page = _host.Get("/adfs/ls/index.aspx?wa=wsignout1.0", "alice");
            Assert.Equal(200, page.Status);
            Assert.Contains("valnovan-sid=;", page.SetCookie);
            Assert.Contains("wresult", page.Body);
        }

        [Fact]
        public void NonHtmlAndNon200ResponsesPassUntouched()
        {
            // A plain-text reply and a 404 are expected to pass with their own status and body.
            ExampleHost.Reply text = _host.Get("/adfs/ls/text.aspx", "alice");
            Assert.Equal(200, text.Status);
            Assert.Equal("plain text from AD FS", text.Body.Trim());
            Assert.Equal(404, _host.Get("/adfs/ls/missing.aspx", "alice").Status);
        }

        [Fact]
        public void TokenWithNoneOfTheListedClaimsFailsTheRequest()
        {
            // With claim=role the token holds none of the claims the module looks for, so
            // extracting a username throws and the request ends with 500.
            Assert.Equal(500, _host.Get("/adfs/ls/index.aspx?claim=role", "alice").Status);
        }

        private static string UsernameFrom(string html)
        {
            // The extractor is private and static, so it is found by reflection and invoked with a
            // null target.
            MethodInfo method = typeof(ValnovanAdfsMod).GetMethod("GetUsernameFromAdfsResponse", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                return (string)method.Invoke(null, new object[] { html });
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the extractor's own exception, not the reflection wrapper, so tests can
                // assert its exact type.
                throw e.InnerException;
            }
        }

        private static string Claim(string ns, string name, string value)
        {
            // Builds one SAML 1.0 attribute from the claim's name, namespace and value.
            return String.Format("<saml:Attribute AttributeName=\"{0}\" AttributeNamespace=\"{1}\"><saml:AttributeValue>{2}</saml:AttributeValue></saml:Attribute>", name, ns, value);
        }

        private static string WsFederation(params string[] claims)
        {
            // Wraps the claims in a SAML 1.0 assertion inside a token response, then HTML-encodes
            // that into a hidden wresult input, as a form post carries it.
            string token = "<t:RequestSecurityTokenResponse xmlns:t=\"urn:t\"><saml:Assertion xmlns:saml=\"urn:oasis:names:tc:SAML:1.0:assertion\"><saml:AttributeStatement>"
                + String.Concat(claims) + "</saml:AttributeStatement></saml:Assertion></t:RequestSecurityTokenResponse>";
            return "<form><input type=\"hidden\" name=\"wresult\" value=\"" + HttpUtility.HtmlEncode(token) + "\" /></form>";
        }

        [Fact]
        public void ClaimsAreTakenInTheirFixedOrder()
        {
            const string identity = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims";
            // Fixed order beats position: the Windows account name wins over a UPN that appears
            // before it in the token.
            Assert.Equal("corp\\win", UsernameFrom(WsFederation(
                Claim(identity, "upn", "upn@corp"),
                Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims", "windowsaccountname", "corp\\win"))));
            // A UPN claim in the older claims namespace wins over an email address listed before
            // it.
            Assert.Equal("old@corp", UsernameFrom(WsFederation(
                Claim(identity, "emailaddress", "mail@corp"),
                Claim("http://schemas.xmlsoap.org/claims", "UPN", "old@corp"))));
            // An empty UPN value is skipped and the next claim in order, the email address, is
            // used.
            Assert.Equal("mail@corp", UsernameFrom(WsFederation(Claim(identity, "upn", ""), Claim(identity, "emailaddress", "mail@corp"))));
            // A token with none of the known claims throws a plain Exception.
            Assert.Throws<Exception>(() => UsernameFrom(WsFederation(Claim(identity, "role", "admin"))));
            // A page with no token at all yields an empty string rather than an error.
            Assert.Equal("", UsernameFrom("<html>no token</html>"));
        }

        [Fact]
        public void Saml2NameIdIsTakenFromEitherNamespace()
        {
            // Base64-encodes the UTF-8 XML into a hidden SAMLResponse input.
            Func<string, string> html = xml => "<input type=\"hidden\" name=\"SAMLResponse\" value=\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(xml)) + "\" />";
            // An unprefixed NameID in the SAML 2.0 assertion namespace is found.
            Assert.Equal("alice", UsernameFrom(html("<Response><Subject><NameID xmlns=\"urn:oasis:names:tc:SAML:2.0:assertion\">alice</NameID></Subject></Response>")));
            // A prefixed NameID in the SAML 2.0 protocol namespace is found too.
            Assert.Equal("bob", UsernameFrom(html("<p:Response xmlns:p=\"urn:oasis:names:tc:SAML:2.0:protocol\"><p:NameID>bob</p:NameID></p:Response>")));
            // A response with no NameID throws.
            Assert.Throws<Exception>(() => UsernameFrom(html("<Response><Subject /></Response>")));
        }
    }
}
