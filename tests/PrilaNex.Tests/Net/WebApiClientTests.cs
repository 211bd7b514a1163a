using System.Threading.Tasks;
using PrilaNex.net;
using PrilaNex.Tests.Web;
using Xunit;

namespace PrilaNex.Tests.Net
{
    // The add-in's login (WebApiClient.LoginAsync) against the web server, its requests made by the
    // engine's HTTP function: a per-login key, then the token endpoint with the encrypted password.
    [Collection("WebServer")]
    public class WebApiClientTests : IClassFixture<WebServerFixture>
    {
        readonly WebServerFixture server;

        public WebApiClientTests(WebServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public async Task LoginRefusesAWrongPasswordAndKeepsTheTokenOfTheRightOne()
        {
            DataFunctionsEngine.Load();
            WebApiClient.BaseUrl = server.Client.BaseAddress.ToString();

            Assert.Equal("Login failed.", await WebApiClient.LoginAsync(WebServerFixture.UserName, "Wrong!Pass1"));
            Assert.False(WebApiClient.IsLoggedIn);
            Assert.Equal("", await WebApiClient.LoginAsync(WebServerFixture.UserName, WebServerFixture.Password));
            Assert.True(WebApiClient.IsLoggedIn);
        }
    }
}
