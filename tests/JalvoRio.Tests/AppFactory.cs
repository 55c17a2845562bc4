using System.Net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using JalvoRio.Data;
using JalvoRio.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalvoRio.Tests
{
    // The app as Program joins it, on a MariaDB database of its own (dropped at the start of each run)
    public class AppFactory : WebApplicationFactory<Program>
    {
        public const string TestConnection = "Server=localhost;Database=jalvorio_test;User=jalvorio;Password=jalvorio";

        public AppFactory()
        {
            AppDbContext.ConnectionString = TestConnection;
            using var db = new AppDbContext();
            db.Database.EnsureDeleted();
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseSetting("ConnectionStrings:DefaultConnection", TestConnection);
        }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFactory> { }

    [Collection("app")]
    public abstract class AppTest
    {
        protected readonly AppFactory Factory;

        protected AppTest(AppFactory factory)
        {
            Factory = factory;
            Factory.StartServer();
        }

        // The login form posted from a new client that keeps its cookies and follows no redirect
        protected async Task<(HttpClient Client, HttpResponseMessage Response)> Login(string username, string password)
        {
            var client = Factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
            return (client, await Post(client, "/Account/Login", ("username", username), ("password", password)));
        }

        protected async Task<HttpClient> SignIn(string username = "admin", string password = "admin123")
        {
            var (client, response) = await Login(username, password);
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            return client;
        }

        protected static string Unique(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N")[..8];
        }

        // A new user, made by the admin through /User/Create, and a client signed in as that user
        protected async Task<(HttpClient Client, string Name)> NewUser(UserRole role = UserRole.CPAN)
        {
            var name = Unique("user");
            await Post(await SignIn(), "/User/Create", ("Username", name), ("Password", "rahasia"), ("Role", role.ToString()));
            return (await SignIn(name, "rahasia"), name);
        }

        protected static Task<HttpResponseMessage> Post(HttpClient client, string url, params (string Key, string Value)[] fields)
        {
            return client.PostAsync(url, new FormUrlEncodedContent(fields.Select(f => KeyValuePair.Create(f.Key, f.Value))));
        }
    }
}
