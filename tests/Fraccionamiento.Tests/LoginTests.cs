/*
 * Checks the API's login gate: the fixture's own client gets through to a chat route while a
 * client without a token gets 401 there, and bad credentials posted to Login/Authenticate are
 * refused.
 */
using System.Net;
using System.Net.Http.Json;
using Xunit;

namespace Fraccionamiento.Tests;

[Collection("api")]
public class LoginTests(ApiFixture api)
{
    [Fact]
    public void TokenOpensChatRoutes()
    {
        Assert.Equal(1, api.Step("Directorio/Consultar", 0, null, "login").Status());
        using var anonymous = api.Factory.CreateClient();
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.PostAsJsonAsync("api/Directorio/Consultar", new { Status = 0 }).Result.StatusCode);
    }

    [Theory]
    [InlineData("", "ADMIN_PASSWORD_PLACEHOLDER", HttpStatusCode.BadRequest)]
    [InlineData("ADMIN_USERNAME_PLACEHOLDER", "wrong", HttpStatusCode.Unauthorized)]
    public void BadCredentialsAreRefused(string username, string password, HttpStatusCode expected)
    {
        // A fresh client carries no token. An empty username is expected to give 400, and a wrong
        // password 401.
        using var anonymous = api.Factory.CreateClient();
        Assert.Equal(expected, anonymous.PostAsJsonAsync("api/Login/Authenticate", new { Username = username, Password = password }).Result.StatusCode);
    }
}
