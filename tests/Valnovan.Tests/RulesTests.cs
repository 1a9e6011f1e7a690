/*
 * Checks ValnovanCookieEncoder, the username and domain split, and the health-mailbox test
 * directly, with no host. The encoder is built once from a fixed key and used both to make cookies
 * and to check them. A wrong name or key, tampering, expiry and malformed values are each tried
 * against it.
 */
using System;
using System.Text;
using Valnovan.Exchange;
using Xunit;

namespace Valnovan.Tests
{
    /// <summary>
    /// The rules the web modules rest on: the signed cookie, user names and health mailboxes.
    /// </summary>
    public class RulesTests
    {
        private static readonly ValnovanCookieEncoder Encoder = new ValnovanCookieEncoder(Encoding.UTF8.GetBytes("akey"));

        [Fact]
        public void CookieVerifiesOnlyWithItsNameKeySignatureAndExpiry()
        {
            LogBuilder log = new LogBuilder();
            // A valid cookie is made for one hour ahead and read back both on its own and from a
            // Cookie header that also holds another cookie.
            string cookie = Encoder.FormatCookieValue("valnovan-sid", "alice", DateTime.UtcNow.AddHours(1));
            Assert.Equal("alice", Encoder.VerifyCookie("valnovan-sid", cookie, log));
            Assert.Equal("alice", Encoder.TryVerifyCookies("valnovan-sid", "other=1; valnovan-sid=" + cookie, log));

            // The cookie name is part of the check: a value made for one name fails under another.
            Assert.Throws<Exception>(() => Encoder.VerifyCookie("params", cookie, log));
            Assert.Throws<Exception>(() => new ValnovanCookieEncoder(Encoding.UTF8.GetBytes("other")).VerifyCookie("valnovan-sid", cookie, log));
            string[] parts = cookie.Split('|');
            // The value has four '|'-separated parts; putting another Base64 user into the second
            // part breaks the signature check.
            Assert.Throws<Exception>(() => Encoder.VerifyCookie("valnovan-sid", String.Join("|", parts[0], Convert.ToBase64String(Encoding.UTF8.GetBytes("bob")), parts[2], parts[3]), log));
            string expired = Encoder.FormatCookieValue("valnovan-sid", "alice", DateTime.UtcNow.AddMinutes(-1));
            // An expired cookie throws with this message.
            Assert.Equal("Expired cookie", Assert.Throws<Exception>(() => Encoder.VerifyCookie("valnovan-sid", expired, log)).Message);
        }

        [Fact]
        public void MalformedOrMissingCookiesVerifyAsNone()
        {
            LogBuilder log = new LogBuilder();
            // A value with fewer than four parts throws with this message.
            Assert.Equal("Incorrectly formatted cookie", Assert.Throws<Exception>(() => Encoder.VerifyCookie("valnovan-sid", "a|b|c", log)).Message);
            // TryVerifyCookies returns null for a bad value instead of throwing.
            Assert.Null(Encoder.TryVerifyCookies("valnovan-sid", "valnovan-sid=a|b|c|d", log));
            // The name must match whole: a cookie named x-valnovan-sid is not taken.
            Assert.Null(Encoder.TryVerifyCookies("valnovan-sid", "x-valnovan-sid=" + Encoder.FormatCookieValue("valnovan-sid", "alice", DateTime.UtcNow.AddHours(1)), log));
            // A name containing '|' cannot be encoded and throws FormatException.
            Assert.Throws<FormatException>(() => Encoder.FormatCookieValue("a|b", "alice", DateTime.UtcNow));
        }

        [Theory]
        [InlineData("CORP\\alice", "", "alice", "CORP")]
        [InlineData("alice@corp.example", "", "alice", "corp.example")]
        [InlineData("CORP\\alice@x", "", "alice@x", "CORP")]
        [InlineData("alice@corp\\x", "", "alice", "corp\\x")]
        [InlineData("alice", "LOGON", "alice", "LOGON")]
        public void ParseExactUsernameDomainSplitsAtTheFirstSeparator(string logonUser, string logonDomain, string user, string domain)
        {
            string exactUser, exactDomain;
            // The split happens at whichever separator comes first. CORP\alice@x splits at the
            // backslash into alice@x and CORP, and alice@corp\x splits at the '@' into alice and
            // corp\x. With no separator, the given logon domain is kept.
            ValnovanBaseHttpMod.ParseExactUsernameDomain(logonUser, logonDomain, out exactUser, out exactDomain);
            Assert.Equal(user, exactUser);
            Assert.Equal(domain, exactDomain);
        }

        [Theory]
        [InlineData("HealthMailbox0123abc", true)]
        [InlineData("CORP\\SM_0123456789abcdef0", true)]
        [InlineData("HealthMailbox0123abcd", false)]
        [InlineData("HealthMailbox0123abg", false)]
        [InlineData("HealthMailbox0123ABC", false)]
        [InlineData("Mailbox0123456789abc", false)]
        public void HealthMailboxesAreThePrefixAndHexToTwentyCharacters(string username, bool expected)
        {
            // HealthMailbox0123abc is 20 characters and passes. One more character, a non-hex g,
            // or upper-case hex fails. A domain-qualified SM_ name passes with 20 characters after
            // the backslash.
            Assert.Equal(expected, new HealthMailboxes().IsHealthMailbox(new LogBuilder(), username));
        }
    }
}
