// Stand-in external OpenID Connect identity provider: what ASP.NET Core's OpenIdConnect handler of the web app's external
// sign-in uses, on 127.0.0.1: discovery, an authorize endpoint that signs in the user named by login_hint (no password),
// the code-for-token exchange (with PKCE), an id_token signed with a key made at start, and that key (JWKS).
// Any client id is accepted and its secret is not checked. Codes are held in memory, for one use.
// Usage: OpenIdProvider [--port 5100]
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace OpenIdProviderStandIn;

public static class Program
{
    private static readonly ConcurrentDictionary<string, Grant> Codes = new();

    public static void Main(string[] args)
    {
        var port = 5100;
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--port")
                port = int.Parse(args[i + 1]);
        }

        var issuer = $"http://127.0.0.1:{port}";
        var rsa = RSA.Create(2048);
        var key = new RsaSecurityKey(rsa) { KeyId = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)) };

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseKestrel(options => options.Listen(IPAddress.Loopback, port));
        builder.Logging.ClearProviders();
        var app = builder.Build();

        app.MapGet("/.well-known/openid-configuration", () => Results.Json(new
        {
            issuer,
            authorization_endpoint = issuer + "/authorize",
            token_endpoint = issuer + "/token",
            jwks_uri = issuer + "/jwks",
            response_types_supported = new[] { "code" },
            response_modes_supported = new[] { "query" },
            subject_types_supported = new[] { "public" },
            id_token_signing_alg_values_supported = new[] { SecurityAlgorithms.RsaSha256 },
            code_challenge_methods_supported = new[] { "S256" },
        }));

        app.MapGet("/jwks", () =>
        {
            var parameters = rsa.ExportParameters(false);
            return Results.Json(new
            {
                keys = new[]
                {
                    new { kty = "RSA", use = "sig", alg = SecurityAlgorithms.RsaSha256, kid = key.KeyId, n = Base64UrlEncoder.Encode(parameters.Modulus), e = Base64UrlEncoder.Encode(parameters.Exponent) }
                }
            });
        });

        // The user to sign in is the login_hint; the answer goes back to the redirect URI in the query (the only response mode).
        app.MapGet("/authorize", (HttpRequest request) =>
        {
            var query = request.Query;
            if (query["response_type"] != "code" || string.IsNullOrEmpty(query["client_id"]) || !Uri.TryCreate(query["redirect_uri"], UriKind.Absolute, out _))
                return Results.BadRequest("An authorization request needs response_type=code, a client_id and an absolute redirect_uri.");
            if (string.IsNullOrEmpty(query["login_hint"]))
                return Results.BadRequest("Name the user to sign in with login_hint=NAME.");

            var code = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
            Codes[code] = new Grant(query["client_id"], query["redirect_uri"], query["nonce"], query["code_challenge"], query["login_hint"]);
            return Results.Redirect(QueryHelpers.AddQueryString(query["redirect_uri"], new Dictionary<string, string> { ["code"] = code, ["state"] = query["state"] }));
        });

        app.MapPost("/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["grant_type"] != "authorization_code" || !Codes.TryRemove(form["code"].ToString(), out var grant)
                || grant.ClientId != form["client_id"] || grant.RedirectUri != form["redirect_uri"]
                || (grant.CodeChallenge != null && grant.CodeChallenge != Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString())))))
                return Results.Json(new { error = "invalid_grant" }, statusCode: StatusCodes.Status400BadRequest);

            var claims = new Dictionary<string, object> { ["sub"] = grant.User, ["name"] = grant.User };
            if (grant.Nonce != null)
                claims["nonce"] = grant.Nonce;
            var idToken = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Issuer = issuer,
                Audience = grant.ClientId,
                Claims = claims,
                Expires = DateTime.UtcNow.AddMinutes(5),
                SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.RsaSha256),
            });
            return Results.Json(new { access_token = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32)), token_type = "Bearer", expires_in = 300, id_token = idToken });
        });

        app.Run();
    }

    private sealed record Grant(string ClientId, string RedirectUri, string Nonce, string CodeChallenge, string User);
}
