/*
 * Checks sign-in end to end. The seeded admin credentials reach a page behind authorization, and a
 * wrong password re-renders the form with its error and leaves the client without a cookie.
 */
using System.Net;
using Xunit;

namespace JalvoRio.Tests
{
    public class AccountTests : AppTest
    {
        public AccountTests(AppFactory factory) : base(factory) { }

        [Fact]
        public async Task SeededAdminReachesAnAuthorizedPage()
        {
            var client = await SignIn();
            var page = await client.GetStringAsync("/Profile");
            Assert.Contains("admin", page);
            Assert.Contains("MasterAdmin", page);
        }

        [Fact]
        public async Task WrongPasswordShowsTheFormAgainAndSignsNobodyIn()
        {
            var (client, response) = await Login("admin", "salah");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("Username atau password salah!", await response.Content.ReadAsStringAsync());

            var profile = await client.GetAsync("/Profile");
            // With no cookie the request is challenged, and since the client follows no redirect,
            // the login redirect itself is seen.
            Assert.Equal(HttpStatusCode.Redirect, profile.StatusCode);
            Assert.StartsWith("/Account/Login", profile.Headers.Location.PathAndQuery);
        }
    }
}
