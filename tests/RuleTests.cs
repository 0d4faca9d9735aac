/*
 * Checks how the username parser splits each logon form, and that the cookie encoder refuses a
 * changed value, a changed signature or another akey.
 */
using System;
using System.Text;
using Xunit;

namespace Duo.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// The separator that comes first decides the form, so CORP\alice@mail is read as domain
        /// and user, and alice@corp\x as user at domain. A bare name gets an empty domain, and a
        /// given logon domain replaces the parsed one.
        /// </summary>
        [Theory]
        [InlineData(@"CORP\alice", null, "alice", "CORP")]
        [InlineData("alice@corp.example", null, "alice", "corp.example")]
        [InlineData(@"CORP\alice@mail", null, "alice@mail", "CORP")]
        [InlineData(@"alice@corp\x", null, "alice", @"corp\x")]
        [InlineData("alice", null, "alice", "")]
        [InlineData(@"CORP\alice", "GIVEN", "alice", "GIVEN")]
        public void ParseExactUsernameDomainSplitsEachForm(string logon, string logonDomain, string username, string domain)
        {
            string exactUsername, exactDomain;
            DuoBaseHttpMod.ParseExactUsernameDomain(logon, logonDomain, out exactUsername, out exactDomain);

            Assert.Equal(username, exactUsername);
            Assert.Equal(domain, exactDomain);
        }

        [Fact]
        public void CookieEncoderRefusesAnyChange()
        {
            DuoCookieEncoder encoder = new DuoCookieEncoder(Encoding.UTF8.GetBytes("akey"));
            string[] parts = encoder.Encode(@"corp\alice|100").Split('|');
            string otherValue = Convert.ToBase64String(Encoding.UTF8.GetBytes(@"corp\bob|100"));
            // Drops the first hex digit and appends A or B. This keeps the length, so only the
            // character comparison can reject it, and BitConverter's uppercase hex makes A and B
            // valid digits.
            string otherSignature = parts[1].Substring(1) + (parts[1][0] == 'A' ? 'B' : 'A');

            Assert.Equal(@"corp\alice|100", encoder.Decode(parts[0] + "|" + parts[1]));
            Assert.Null(encoder.Decode(otherValue + "|" + parts[1]));
            Assert.Null(encoder.Decode(parts[0] + "|" + otherSignature));
            Assert.Null(new DuoCookieEncoder(Encoding.UTF8.GetBytes("other akey")).Decode(parts[0] + "|" + parts[1]));
        }
    }
}
