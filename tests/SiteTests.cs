using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Duo.Tests
{
    [Collection("hive")]
    public class SiteTests : IClassFixture<SiteTests.RunningSite>
    {
        /// <summary>
        /// Its implicit constructor calls Site with no extra settings, which gives xUnit a
        /// parameterless fixture, and one site then serves every test in the class.
        /// </summary>
        public class RunningSite : Site
        {
        }

        [Fact]
        public void RequestWithoutUserPassesUntouched()
        {
            Assert.Equal(HttpStatusCode.OK, Site.Get(Site.Url).StatusCode);
        }

        [Fact]
        public void FirstRequestOfUserGoesToTheServiceWithState()
        {
            var response = Site.Get(Site.Url, @"CORP\alice");

            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            Assert.StartsWith("http://127.0.0.1:8081/oauth/v1/authorize?", response.Headers.Location.AbsoluteUri);
            Assert.Matches("[?&]state=[0-9a-f]+", response.Headers.Location.Query);
        }

        [Fact]
        public void ReturnFromServiceSetsCookieThenDropsStateAndCode()
        {
            var toService = Site.Get(Site.Url + "?page=1", @"CORP\alice");
            // The authorize URL redirects back to the site with a state and a code, and that URL
            // is then fetched as the user.
            string back = Site.Get(toService.Headers.Location.AbsoluteUri).Headers.Location.AbsoluteUri;
            var returned = Site.Get(back, @"CORP\alice");
            Assert.Equal(HttpStatusCode.OK, returned.StatusCode);
            string cookie = Site.CookieValue(returned);

            // Replaying the return URL with a valid cookie redirects to the original ?page=1
            // address, with state and code removed.
            var again = Site.Get(back, @"CORP\alice", cookie);
            Assert.Equal(HttpStatusCode.Found, again.StatusCode);
            Assert.Equal(Site.Url + "?page=1", again.Headers.Location.AbsoluteUri);
            Assert.Equal(HttpStatusCode.OK, Site.Get(again.Headers.Location.AbsoluteUri, @"CORP\alice", cookie).StatusCode);
        }

        [Fact]
        public void CookiePassesOnlyForItsUserUnalteredAndUnexpired()
        {
            string cookie = Site.SignIn(@"CORP\alice").Item2;
            var passed = Site.Get(Site.Url, @"CORP\alice", cookie);
            Assert.Equal(HttpStatusCode.OK, passed.StatusCode);
            Assert.NotNull(Site.SetCookie(passed));

            // Signed with the right akey but expiring 1000 seconds after 1970, so its expiry has
            // passed.
            string expired = new DuoCookieEncoder(Encoding.UTF8.GetBytes(Site.AKey)).Encode(@"corp\alice|1000");
            Assert.Equal(HttpStatusCode.Found, Site.Get(Site.Url, @"CORP\bob", cookie).StatusCode);
            // Base64 and hex hold no bar, so replacing it leaves one part, and Decode returns
            // null.
            Assert.Equal(HttpStatusCode.Found, Site.Get(Site.Url, @"CORP\alice", cookie.Replace('|', 'x')).StatusCode);
            Assert.Equal(HttpStatusCode.Found, Site.Get(Site.Url, @"CORP\alice", expired).StatusCode);
        }

        [Fact]
        public void UnknownOrUsedStateFailsWithoutCookie()
        {
            string back = Site.SignIn(@"CORP\alice").Item1;

            // A made-up state and a return URL whose state was already used both end in 500 with
            // no cookie.
            foreach (string url in new[] { Site.Url + "?state=unknown&duo_code=x", back })
            {
                var response = Site.Get(url, @"CORP\alice");
                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
                Assert.Null(Site.SetCookie(response));
            }
        }

        [Fact]
        public void LogoffClearsTheCookie()
        {
            string cookie = Site.SignIn(@"CORP\alice").Item2;

            string cleared = Site.SetCookie(Site.Get(Site.Url + "logoff.aspx", @"CORP\alice", cookie));
            Assert.StartsWith(DuoBakery.COOKIE_NAME + "=;", cleared);
            // Browsers drop a cookie whose expiry is in the past.
            Assert.True(DateTime.Parse(Regex.Match(cleared, "expires=([^;]+)").Groups[1].Value) < DateTime.Now);
        }
    }

    [Collection("hive")]
    public class ServiceDownTests
    {
        [Fact]
        public void UserPassesOnlyWhenFailOpen()
        {
            // failOpen=1 is written after the default failOpen=false, so the later value wins, and
            // the next Site writes false again.
            using (new Site("Host=127.0.0.1:8089", "failOpen=1"))
            {
                var response = Site.Get(Site.Url, @"CORP\alice");
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.NotNull(Site.SetCookie(response));
            }
            using (new Site("Host=127.0.0.1:8089"))
            {
                Assert.Equal(HttpStatusCode.InternalServerError, Site.Get(Site.Url, @"CORP\alice").StatusCode);
            }
        }
    }
}
