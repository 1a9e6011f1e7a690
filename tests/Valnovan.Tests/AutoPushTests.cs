/*
 * Tests the auto-push modules end to end through the shared example host, then tests their session
 * stores directly. The host tests count pushes by matching request lines in the host's service
 * log, taking a count before and after the requests so that earlier tests in the collection don't
 * matter. UserSessionTests builds each HttpContext from a small worker request that fixes the
 * remote address and the Cookie header. It reaches into the stores' private _authenticatedUsers
 * and _authenticatingUsers dictionaries by reflection to expire sessions or to mark an
 * authentication as running.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using Xunit;

namespace Valnovan.Tests
{
    /// <summary>
    /// The auto-push modules through the example host: /autopush, /Microsoft-Server-ActiveSync and
    /// /rpcproxy (Outlook Anywhere).
    /// </summary>
    [Collection("web host")]
    public class AutoPushTests
    {
        private readonly ExampleHost _host;

        public AutoPushTests(WebHostFixture host)
        {
            _host = host;
        }

        private int Calls(string call, string user)
        {
            // Counts service-log lines for a POST to the given auth v2 call that names the user;
            // the word boundary stops a user name from also matching a longer one. The user is
            // placed into the pattern unescaped.
            return Regex.Matches(_host.ServiceLog, "POST /auth/v2/" + call + " .*username=" + user + "\\b").Count;
        }

        [Fact]
        public void AutoPushPushesOncePerUserAndAddress()
        {
            // Two requests from the same user and address add one push: the second is served by
            // the session the first made.
            int pushes = Calls("auth", "alice");
            Assert.Equal(200, _host.Get("/autopush/index.html", "alice").Status);
            Assert.Equal(200, _host.Get("/autopush/index.html", "alice").Status);
            Assert.Equal(pushes + 1, Calls("auth", "alice"));

            // These two users are expected to be refused with 403.
            Assert.Equal(403, _host.Get("/autopush/index.html", "bob").Status);
            Assert.Equal(403, _host.Get("/autopush/index.html", "zed").Status);

            int davePushes = Calls("auth", "dave");
            // Two parallel first requests for a fresh user must both succeed while only one push
            // is logged.
            Task<ExampleHost.Reply> first = Task.Run(() => _host.Get("/autopush/index.html", "dave"));
            Task<ExampleHost.Reply> second = Task.Run(() => _host.Get("/autopush/index.html", "dave"));
            Assert.Equal(200, first.Result.Status);
            Assert.Equal(200, second.Result.Status);
            Assert.Equal(davePushes + 1, Calls("auth", "dave"));
        }

        [Fact]
        public void ExchangeAutoPushLetsHealthMailboxesPassWithoutAPush()
        {
            // A health mailbox name passes with 200, and no preauth call is found for it; the log
            // is searched for the lower-cased name.
            Assert.Equal(200, _host.Get("/Microsoft-Server-ActiveSync/index.html", "HealthMailbox0123abc").Status);
            Assert.Equal(0, Calls("preauth", "healthmailbox0123abc"));
            // An ordinary user on the same path is still refused.
            Assert.Equal(403, _host.Get("/Microsoft-Server-ActiveSync/index.html", "bob").Status);
        }

        [Fact]
        public void OutlookAnywhereKeepsSessionsByTheOutlookSessionCookie()
        {
            // A new random session id on each run keeps this test clear of sessions left on the
            // same host.
            string session = "OutlookSession=" + Guid.NewGuid().ToString("N");
            int pushes = Calls("auth", "alice");
            // The same user with the same OutlookSession cookie adds one push for two requests.
            Assert.Equal(200, _host.Get("/rpcproxy/index.html", "alice", null, true, null, "Cookie: " + session).Status);
            Assert.Equal(200, _host.Get("/rpcproxy/index.html", "alice", null, true, null, "Cookie: " + session).Status);
            Assert.Equal(pushes + 1, Calls("auth", "alice"));
            // A different session id for the same user needs its own push.
            Assert.Equal(200, _host.Get("/rpcproxy/index.html", "alice", null, true, null, "Cookie: OutlookSession=" + Guid.NewGuid().ToString("N")).Status);
            Assert.Equal(pushes + 2, Calls("auth", "alice"));

            // A session id in use by another user fails the request.
            Assert.Equal(500, _host.Get("/rpcproxy/index.html", "carol", null, true, null, "Cookie: " + session).Status);

            // Two requests with no OutlookSession cookie add one push between them.
            Assert.Equal(200, _host.Get("/rpcproxy/index.html", "alice").Status);
            Assert.Equal(200, _host.Get("/rpcproxy/index.html", "alice").Status);
            Assert.Equal(pushes + 3, Calls("auth", "alice"));
        }
    }

    /// <summary>
    /// The session rules the auto-push modules rest on, on a request built in the test.
    /// </summary>
    public class UserSessionTests
    {
        /// <summary>
        /// Worker request that reports a chosen remote address and Cookie header; everything else
        /// comes from SimpleWorkerRequest over the temp folder.
        /// </summary>
        private class Request : SimpleWorkerRequest
        {
            private readonly string _address;
            private readonly string _cookie;

            public Request(string address, string cookie) : base("/", Path.GetTempPath(), "index.html", "", new StringWriter())
            {
                _address = address;
                _cookie = cookie;
            }

            public override string GetRemoteAddress() { return _address; }

            public override string GetKnownRequestHeader(int index)
            {
                // Only the Cookie header is replaced; a null cookie means the request has none.
                return index == HeaderCookie ? _cookie : base.GetKnownRequestHeader(index);
            }
        }

        private static HttpContext Context(string address, string cookie = null)
        {
            return new HttpContext(new Request(address, cookie));
        }

        private static void Expire(object manager, string key)
        {
            // Looks up the stored entry for the key, which may be one session or a collection of
            // them since the two stores differ, and sets each one's _expires to one second in the
            // past.
            object sessions = ((IDictionary)manager.GetType().GetField("_authenticatedUsers", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager))[key];
            foreach (object session in sessions is IEnumerable ? ((IEnumerable)sessions).Cast<object>() : new[] { sessions })
                session.GetType().GetField("_expires", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(session, DateTime.UtcNow.AddSeconds(-1));
        }

        private static void StartAuthentication(object manager, string key, object inProgress)
        {
            IDictionary authenticating = (IDictionary)manager.GetType().GetField("_authenticatingUsers", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
            // Puts an entry under the key in the store's in-progress dictionary, so the next
            // AuthenticateUser for that key sees a running authentication. The caller passes the
            // shape that store keeps.
            authenticating[key] = inProgress;
        }

        [Fact]
        public void UsersByIpAddressKeepsEachUserPerAddressUntilExpiry()
        {
            UsersByIpAddress users = new UsersByIpAddress(null);
            LogBuilder log = new LogBuilder();
            users.AuthenticateUser(Context("10.0.0.1"), "alice", true, log);

            // A session is tied to both address and user: the same address with another user, or
            // the same user at another address, is not authenticated.
            Assert.True(users.IsUserAuthenticated(Context("10.0.0.1"), "alice", log));
            Assert.False(users.IsUserAuthenticated(Context("10.0.0.1"), "bob", log));
            Assert.False(users.IsUserAuthenticated(Context("10.0.0.2"), "alice", log));

            // Once the stored expiry has passed, the session no longer counts.
            Expire(users, "10.0.0.1");
            Assert.False(users.IsUserAuthenticated(Context("10.0.0.1"), "alice", log));
        }

        [Fact]
        public void UsersByIpAddressRefusesASecondAuthenticationWhileOneIsInProgress()
        {
            UsersByIpAddress users = new UsersByIpAddress(null);
            UserSession inProgress = new UserSession("alice");
            // The address store keeps a list per address, so the running entry is given as a
            // one-item list.
            StartAuthentication(users, "10.0.0.1", new System.Collections.Generic.List<UserSession> { inProgress });

            // The same user at that address is refused while the earlier attempt runs, and the
            // exception carries that in-progress session.
            AuthenticationInProgressException e = Assert.Throws<AuthenticationInProgressException>(() =>
                users.AuthenticateUser(Context("10.0.0.1"), "alice", true, new LogBuilder()));
            Assert.Same(inProgress, e.UserSession);
            // A different user at the same address may still authenticate, since the in-progress
            // check matches on the user.
            users.AuthenticateUser(Context("10.0.0.1"), "bob", true, new LogBuilder());
        }

        [Fact]
        public void UsersBySessionIdBindsASessionToOneUserUntilExpiry()
        {
            // Sessions are read from the cookie named OutlookSession.
            UsersBySessionId users = new UsersBySessionId("OutlookSession", null);
            LogBuilder log = new LogBuilder();
            users.AuthenticateUser(Context("10.0.0.1", "OutlookSession=s1"), "alice", true, log);

            // Keyed by session id alone: the same session from another address is still
            // authenticated.
            Assert.True(users.IsUserAuthenticated(Context("10.0.0.9", "OutlookSession=s1"), "alice", log));
            // A session id presented for a different user throws with this message instead of
            // returning false.
            Assert.Equal("Session ID in use by a different user",
                Assert.Throws<Exception>(() => users.IsUserAuthenticated(Context("10.0.0.1", "OutlookSession=s1"), "bob", log)).Message);
            Assert.False(users.IsUserAuthenticated(Context("10.0.0.1", "OutlookSession=s2"), "alice", log));
            // A request with no session cookie has no session id, and GetSessionId throws.
            Assert.ThrowsAny<Exception>(() => users.GetSessionId(Context("10.0.0.1")));

            Expire(users, "s1");
            Assert.False(users.IsUserAuthenticated(Context("10.0.0.1", "OutlookSession=s1"), "alice", log));
        }

        [Fact]
        public void UsersBySessionIdRefusesASecondAuthenticationWhileOneIsInProgress()
        {
            UsersBySessionId users = new UsersBySessionId("OutlookSession", null);
            UserSession inProgress = new UserSession("alice");
            // The session id store keeps a single session per key, not a list.
            StartAuthentication(users, "s1", inProgress);

            // Unlike the address store, a different user on a session id that is
            // mid-authentication is also refused.
            AuthenticationInProgressException e = Assert.Throws<AuthenticationInProgressException>(() =>
                users.AuthenticateUser(Context("10.0.0.1", "OutlookSession=s1"), "bob", true, new LogBuilder()));
            Assert.Same(inProgress, e.UserSession);
        }
    }
}
