using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;
using Xunit;
using static RENLAREL.Tests.StandInApp;

namespace RENLAREL.Tests;

/// <summary>
/// The sign-in service mode (WindowsAuthentication off), with the app on a port of this machine in Development (which allows
/// its http authority): external sign-in through the OpenID Connect provider stand-in, and API calls with the sign-in
/// service's access token.
/// </summary>
public class ExternalSignInTests : IClassFixture<SqlServerStandIn>, IDisposable
{
    private readonly SqlServerStandIn database;
    private readonly Process provider;
    private readonly StandInApp app;
    private readonly Uri address;
    private readonly HttpClient http = new(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false });
    private readonly CookieContainer cookies = new();

    public ExternalSignInTests(SqlServerStandIn database)
    {
        var port = FreePort();
        var providerPort = FreePort();
        this.database = database;
        this.address = new Uri($"http://127.0.0.1:{port}");
        this.provider = StartStub("OpenIdProvider", providerPort);
        this.app = new StandInApp(database, new Dictionary<string, string>
        {
            ["AppConfiguration:CoreSettings:WindowsAuthentication"] = "false",
            ["AppConfiguration:IdentityServerConfig:ConnectionString"] = $"Data Source=127.0.0.1,{database.Port};Initial Catalog=RENLARELIdentity;User ID=sa;Password=x;Encrypt=False",
            ["AppConfiguration:IdentityServerConfig:Authority"] = this.address.OriginalString,
            ["AppConfiguration:IdentityServerConfig:ValidIssuers:0"] = this.address.OriginalString,
            ["AppConfiguration:IdentityServerConfig:ExternalIdentityProviders:0:Scheme"] = "Provider",
            ["AppConfiguration:IdentityServerConfig:ExternalIdentityProviders:0:Authority"] = $"http://127.0.0.1:{providerPort}",
            ["AppConfiguration:IdentityServerConfig:ExternalIdentityProviders:0:ClientId"] = "renlarel",
            ["AppConfiguration:IdentityServerConfig:ExternalIdentityProviders:0:Claims:UserName"] = "name"
        }, "Development");
        this.app.UseKestrel(port);
        this.app.StartServer();
    }

    public void Dispose()
    {
        this.app.Dispose();
        this.provider.Kill();
        this.provider.WaitForExit();
    }

    /// <summary>
    /// A request with the cookies gathered so far (and a Bearer token if one is given). The sign-in's cookies are marked
    /// secure, which browsers allow on this machine's http address: they are kept as for https.
    /// </summary>
    private async Task<HttpResponseMessage> Send(HttpMethod method, string url, string token = null)
    {
        var uri = new Uri(this.address, url);
        var secure = new UriBuilder(uri) { Scheme = "https" }.Uri;
        using var request = new HttpRequestMessage(method, uri);
        request.Headers.TryAddWithoutValidation("Cookie", this.cookies.GetCookieHeader(secure));
        if (token != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var response = await this.http.SendAsync(request);
        foreach (var cookie in response.Headers.TryGetValues("Set-Cookie", out var values) ? values : [])
            this.cookies.SetCookies(secure, cookie);
        return response;
    }

    /// <summary>Signs in at the provider stand-in as the given user; gives the app's answer to the callback.</summary>
    private async Task<HttpResponseMessage> SignIn(string user, string returnUrl)
    {
        var challenge = await this.Send(HttpMethod.Get, "External/Challenge?scheme=Provider&returnUrl=" + Uri.EscapeDataString(returnUrl));
        var authorize = await this.Send(HttpMethod.Get, challenge.Headers.Location + "&login_hint=" + Uri.EscapeDataString(user));
        var signIn = await this.Send(HttpMethod.Get, authorize.Headers.Location.OriginalString);
        return await this.Send(HttpMethod.Get, signIn.Headers.Location.OriginalString);
    }

    [Fact]
    public async Task ExternalSignInMakesTheUserOnceAndReturnsToALocalAddressOnly()
    {
        var first = await this.SignIn("alice@example.com", "/");
        var second = await this.SignIn("alice@example.com", "/api/User");
        var foreign = await this.Send(HttpMethod.Get, "External/Challenge?scheme=Provider&returnUrl=" + Uri.EscapeDataString("http://example.com/"));

        using var scope = this.app.Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<UserManager<IdentityUser>>();
        Assert.Equal((HttpStatusCode.Redirect, "/"), (first.StatusCode, first.Headers.Location?.OriginalString));
        Assert.Equal((HttpStatusCode.Redirect, "/api/User"), (second.StatusCode, second.Headers.Location?.OriginalString));
        Assert.Equal("alice@example.com", (await users.FindByLoginAsync("Provider", "alice@example.com"))?.UserName);
        Assert.Single(users.Users.Where(user => user.UserName == "alice@example.com"));
        Assert.Equal(HttpStatusCode.InternalServerError, foreign.StatusCode);
    }

    [Fact]
    public async Task TheTokenOfTheSignedInUserCallsTheApiAsHimUntilHeIsLockedOut()
    {
        const string User = "bob@example.com";
        this.database.Execute($"INSERT INTO planning.Factory (FactoryID, NameShort) VALUES ('EF1', 'Werk Nord'); INSERT INTO system.[User] (UserName) VALUES ('{User}');"
            + $" INSERT INTO system.UserRight VALUES ('{User}', 'EF1', '', 'Read');");
        await this.SignIn(User, "/");
        var token = (string)JObject.Parse(await (await this.Send(HttpMethod.Post, "connect/token")).Content.ReadAsStringAsync())["access_token"];
        var otherKey = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = this.address.OriginalString,
            Claims = new Dictionary<string, object> { ["sub"] = "1", ["name"] = User },
            SigningCredentials = new SigningCredentials(new RsaSecurityKey(RSA.Create(2048)), SecurityAlgorithms.RsaSha256)
        });

        var me = JObject.Parse(await (await this.Send(HttpMethod.Get, "api/User", token)).Content.ReadAsStringAsync());
        var factory = JObject.Parse(await (await this.Send(HttpMethod.Get, $"api/Cluster/{SqlServerStandIn.Server}/{SqlServerStandIn.Cluster}/factories/EF1", token)).Content.ReadAsStringAsync());
        var anonymous = await this.Send(HttpMethod.Get, "api/User");
        var forged = await this.Send(HttpMethod.Get, "api/User", otherKey);
        using (var scope = this.app.Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<UserManager<IdentityUser>>();
            await users.SetLockoutEndDateAsync(await users.FindByNameAsync(User), DateTimeOffset.UtcNow.AddHours(1));
        }
        var lockedOut = await this.Send(HttpMethod.Post, "connect/token");

        Assert.Equal(User, (string)me["username"]);
        Assert.Equal("EF1 Read", $"{factory["data"]["factoryID"]} {factory["data"]["right"]}");
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, forged.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, lockedOut.StatusCode);
    }
}
