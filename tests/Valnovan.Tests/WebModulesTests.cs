/*
 * Drives the web modules through ExampleHost fixtures. Each fixture starts on its own port with
 * its own environment settings. The tests cover the redirect to the second-factor page, cookie
 * issue and checking, whitelisted paths, per-site logoff and event log output. WebModulesTests
 * share one host through an xUnit collection fixture. ServiceDownTests use two hosts with
 * VALNOVAN_NO_SERVICE set, which differ only in fail open. TrustedProxyTests use a host that
 * allows plain HTTP and logs debug lines. The user name passed to Get and PassSecondFactor decides
 * the service's answer, as the assertions show.
 */
using System;
using Xunit;

namespace Valnovan.Tests
{
    public class WebHostFixture : ExampleHost
    {
        /// <summary>
        /// Runs on port 44400 with no extra settings and is built once for the whole "web host"
        /// collection.
        /// </summary>
        public WebHostFixture() : base(44400) { }
    }

    /// <summary>
    /// Marker class that ties the collection name to the fixture, so xUnit creates WebHostFixture
    /// once and hands it to every class in the collection.
    /// </summary>
    [CollectionDefinition("web host")]
    public class WebHostCollection : ICollectionFixture<WebHostFixture>
    {
    }

    /// <summary>
    /// The web modules through the example host, with Basic sign-in and the service stand-in.
    /// </summary>
    [Collection("web host")]
    public class WebModulesTests
    {
        private readonly ExampleHost _host;

        public WebModulesTests(WebHostFixture host)
        {
            _host = host;
        }

        [Fact]
        public void GenericSiteRedirectsToThePageThatSetsTheCookieAndSendsTheUserBack()
        {
            ExampleHost.Reply redirect = _host.Get("/app/index.html", "alice");
            Assert.Equal(302, redirect.Status);
            // Location is resolved against a base URI, so the check holds whether the header is
            // absolute or relative.
            Assert.StartsWith("/app/valnovan/valnovan.aspx?params=", new Uri(new Uri("https://localhost/"), redirect.Location).PathAndQuery);

            // Completing the second factor gives another 302, back to the original path, together
            // with an HttpOnly cookie.
            ExampleHost.Reply page = _host.PassSecondFactor("/app/index.html", "alice");
            Assert.Equal(302, page.Status);
            Assert.EndsWith("/app/index.html", page.Location);
            Assert.Contains("HttpOnly", page.SetCookie);

            // Presenting that cookie on the original request now reaches the protected content.
            ExampleHost.Reply back = _host.Get("/app/index.html", "alice", page.Cookie);
            Assert.Equal(200, back.Status);
            Assert.Contains("protected page", back.Body);
        }

        [Fact]
        public void RequestsAreLoggedToTheEventLogWithoutDebugLines()
        {
            _host.Get("/app/index.html", "erin");
            // Ordinary requests log the user name sent to the service, but not the header dump.
            // That dump appears only with the debug setting, checked in TrustedProxyTests.
            Assert.Contains("Username being sent to Valnovan: erin", _host.EventLog);
            Assert.DoesNotContain("Received HTTP Headers", _host.EventLog);
        }

        [Fact]
        public void RefusedPushGets403AndNoCookie()
        {
            // When this user's push is refused, the page answers 403 and sets no cookie.
            ExampleHost.Reply page = _host.PassSecondFactor("/app/index.html", "bob");
            Assert.Equal(403, page.Status);
            Assert.Null(page.Cookie);
        }

        [Fact]
        public void PageWithoutOrWithForgedParamsIs403()
        {
            Assert.Equal(403, _host.Get("/valnovan/valnovan.aspx", "alice").Status);
            // A params value that the module did not produce is refused just like a missing one.
            Assert.Equal(403, _host.Get("/valnovan/valnovan.aspx?params=params%7cdXNlcm5hbWU9YWxpY2U%3d%7c9999999999%7cAAAA", "alice").Status);
        }

        [Fact]
        public void PreauthAllowPassesAtOnceWithACookie()
        {
            // For this user preauth answers allow, so the request passes with a cookie and no
            // redirect.
            ExampleHost.Reply reply = _host.Get("/app/index.html", "carol");
            Assert.Equal(200, reply.Status);
            Assert.NotNull(reply.Cookie);
        }

        [Fact]
        public void AnonymousRequestsAndWhitelistedResourcesPass()
        {
            // A request with no user name passes. Paths under /app/public pass even for a
            // signed-in user.
            Assert.Equal(200, _host.Get("/app/index.html").Status);
            Assert.Equal(200, _host.Get("/app/public/style.txt", "alice").Status);
        }

        [Fact]
        public void LogoffResourceClearsTheCookie()
        {
            string cookie = _host.PassSecondFactor("/app/index.html", "alice").Cookie;
            ExampleHost.Reply logoff = _host.Get("/app/logoff.html", "alice", cookie);
            Assert.Equal(200, logoff.Status);
            // The cookie is cleared by an empty value with a 1970 expiry.
            Assert.Contains("valnovan-sid=;", logoff.SetCookie);
            Assert.Contains("1970", logoff.SetCookie);
        }

        [Fact]
        public void TamperedCookieOrAnotherUsersCookieIsRefused()
        {
            string cookie = _host.PassSecondFactor("/app/index.html", "alice").Cookie;
            // A cookie holds only for the user it was issued to. Sending it as another user, or
            // with part of its value altered, leads back to the redirect.
            Assert.Equal(302, _host.Get("/app/index.html", "bob", cookie).Status);
            Assert.Equal(302, _host.Get("/app/index.html", "bob", cookie.Replace("YWxpY2U=", "Ym9i")).Status);
        }

        [Fact]
        public void RdWebSignsInThroughTheRootPageAndItsCookieIsNotHttpOnly()
        {
            // The RD Web login page passes before any second factor.
            Assert.Equal(200, _host.Get("/RDWeb/Pages/login.aspx", "alice").Status);
            ExampleHost.Reply page = _host.PassSecondFactor("/RDWeb/Pages/default.html", "alice");
            Assert.Equal(302, page.Status);

            ExampleHost.Reply back = _host.Get("/RDWeb/Pages/default.html", "alice", page.Cookie);
            Assert.Equal(200, back.Status);
            // This cookie is set without HttpOnly, unlike the one the generic site sets.
            Assert.DoesNotContain("HttpOnly", back.SetCookie);

            // The RD Web LogOff page clears the cookie.
            Assert.Contains("valnovan-sid=;", _host.Get("/RDWeb/Pages/LogOff.aspx", "alice", page.Cookie).SetCookie);
        }

        [Theory]
        [InlineData("/owa/index.html")]
        [InlineData("/EWS/index.html")]
        [InlineData("/ecp/index.html")]
        public void ExchangeModulesRedirectToTheRootPageAndLetHealthMailboxesPass(string path)
        {
            ExampleHost.Reply redirect = _host.Get(path, "alice");
            Assert.Equal(302, redirect.Status);
            Assert.StartsWith("/valnovan/valnovan.aspx?params=", new Uri(new Uri("https://localhost/"), redirect.Location).PathAndQuery);
            // Health-mailbox names, with or without a domain prefix, and SM_ names pass without a
            // second factor.
            Assert.Equal(200, _host.Get(path, "CORP\\HealthMailbox0123abc").Status);
            Assert.Equal(200, _host.Get(path, "SM_0123456789abcdef0").Status);
            // A cookie earned on this same path lets the user through.
            Assert.Equal(200, _host.Get(path, "alice", _host.PassSecondFactor(path, "alice").Cookie).Status);
        }

        [Fact]
        public void OwaSignInPagesPassAndItsLogoffClearsTheCookie()
        {
            Assert.Equal(200, _host.Get("/owa/auth/logon.html", "alice").Status);
            Assert.Equal(200, _host.Get("/owa/auth.owa", "alice").Status);
            // The sign-in exemption matches case-sensitively: the capitalised Auth path is not
            // exempt and redirects.
            Assert.Equal(302, _host.Get("/owa/Auth/logon.html", "alice").Status);
            Assert.Contains("valnovan-sid=;", _host.Get("/owa/auth/logoff.aspx", "alice").SetCookie);
        }

        [Fact]
        public void RpcAnswers407UntilAValidCookie()
        {
            // RPC answers 407 instead of redirecting. A cookie earned on the generic site is
            // accepted here.
            Assert.Equal(407, _host.Get("/Rpc/index.html", "alice").Status);
            string cookie = _host.PassSecondFactor("/app/index.html", "alice").Cookie;
            Assert.Equal(200, _host.Get("/Rpc/index.html", "alice", cookie).Status);
        }
    }

    public class FailOpenHostFixture : ExampleHost
    {
        /// <summary>
        /// This host differs from the fail-closed host only in VALNOVAN_FAIL_OPEN.
        /// </summary>
        public FailOpenHostFixture() : base(44420, "VALNOVAN_NO_SERVICE=1", "VALNOVAN_FAIL_OPEN=1") { }
    }

    public class FailClosedHostFixture : ExampleHost
    {
        public FailClosedHostFixture() : base(44430, "VALNOVAN_NO_SERVICE=1") { }
    }

    /// <summary>
    /// xUnit creates each class fixture once for this class, so both hosts stay up on separate
    /// ports for all of its tests.
    /// </summary>
    public class ServiceDownTests : IClassFixture<FailOpenHostFixture>, IClassFixture<FailClosedHostFixture>
    {
        private readonly ExampleHost _failOpen;
        private readonly ExampleHost _failClosed;

        public ServiceDownTests(FailOpenHostFixture failOpen, FailClosedHostFixture failClosed)
        {
            _failOpen = failOpen;
            _failClosed = failClosed;
        }

        [Fact]
        public void FailOpenLetsTheUserInWithACookie()
        {
            ExampleHost.Reply reply = _failOpen.Get("/app/index.html", "alice");
            Assert.Equal(200, reply.Status);
            Assert.NotNull(reply.Cookie);
            // Fail open also lets the autopush path through with 200.
            Assert.Equal(200, _failOpen.Get("/autopush/index.html", "alice").Status);
        }

        [Fact]
        public void FailClosedRefusesTheUser()
        {
            // Fail closed refuses both at the second-factor page and on the autopush path.
            Assert.Equal(403, _failClosed.PassSecondFactor("/app/index.html", "alice").Status);
            Assert.Equal(403, _failClosed.Get("/autopush/index.html", "alice").Status);
        }
    }

    public class TrustedProxyHostFixture : ExampleHost
    {
        public TrustedProxyHostFixture() : base(44440, "VALNOVAN_PERMIT_INSECURE=1", "VALNOVAN_DEBUG=1") { }
    }

    public class TrustedProxyTests : IClassFixture<TrustedProxyHostFixture>
    {
        private readonly ExampleHost _host;

        public TrustedProxyTests(TrustedProxyHostFixture host)
        {
            _host = host;
        }

        [Fact]
        public void PlainHttpFromTheTrustedProxyWithForwardedHeadersGetsACookie()
        {
            // The false argument sends plain HTTP. With both forwarded headers present the page
            // still sets a cookie.
            ExampleHost.Reply page = _host.PassSecondFactor("/app/index.html", "alice", false, "X-Forwarded-Proto: https", "X-Forwarded-For: 10.0.0.5");
            Assert.Equal(302, page.Status);
            Assert.NotNull(page.Cookie);
        }

        [Fact]
        public void DebugSettingAddsDebugLinesWithCredentialsRedacted()
        {
            _host.Get("/app/index.html", "frank");
            // With debug on, the header dump is logged but the Authorization value is replaced, so
            // the encoded credentials never appear in the log.
            Assert.Contains("Received HTTP Headers", _host.EventLog);
            Assert.Contains("Authorization: [redacted]", _host.EventLog);
            Assert.DoesNotContain("ZnJhbms6cGFzc3dvcmQ=", _host.EventLog);
        }

        [Fact]
        public void PlainHttpWithoutBothHeadersOrFromAnotherPeerIsRefused()
        {
            // Plain HTTP needs both forwarded headers; either header alone gets 403.
            Assert.Equal(403, _host.PassSecondFactor("/app/index.html", "alice", false, "X-Forwarded-For: 10.0.0.5").Status);
            Assert.Equal(403, _host.PassSecondFactor("/app/index.html", "alice", false, "X-Forwarded-Proto: https").Status);
            // Preauth "allow" sets the cookie in the module, whose refusal fails the request.
            ExampleHost.Reply untrusted = _host.Get("/app/index.html", "carol", null, false, "127.0.0.2", "X-Forwarded-Proto: https", "X-Forwarded-For: 10.0.0.5");
            // From another peer address, setting the cookie fails inside the module, so the
            // request ends as 500 rather than 403.
            Assert.Equal(500, untrusted.Status);
            Assert.Null(untrusted.Cookie);
        }
    }
}
