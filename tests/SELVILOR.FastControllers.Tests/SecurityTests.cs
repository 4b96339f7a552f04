/*
 * Runs the authorization rules through the test app's header-based identity, with one row per
 * expected status. It also starts apps with JWT bearer auth to check that tokens signed with the
 * right key pass and others fail. Keys are tested in raw and base64 form, along with expired
 * tokens and a blank key at registration.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using SELVILOR.FastControllers.Extensions;
using SELVILOR.FastControllers.Testing;

namespace SELVILOR.FastControllers.Tests;

public class SecurityTests
{
    private const string Key = "test-signing-key-of-at-least-32-bytes";

    /// <summary>
    /// A null role sends no headers, so the caller is anonymous. An empty role sends only the user
    /// header, giving a signed-in user with no role. An admin with level low fails both inline
    /// alternatives, while level high alone passes.
    /// </summary>
    [Theory]
    [InlineData("/secure/default", null, null, HttpStatusCode.Unauthorized)]
    [InlineData("/secure/default", "", null, HttpStatusCode.NoContent)]
    [InlineData("/items/1", null, null, HttpStatusCode.OK)]
    [InlineData("/secure/roles", "root", null, HttpStatusCode.NoContent)]
    [InlineData("/secure/roles", "ops", null, HttpStatusCode.Forbidden)]
    [InlineData("/secure/policy", "admin", null, HttpStatusCode.NoContent)]
    [InlineData("/secure/policy", "ops", null, HttpStatusCode.Forbidden)]
    [InlineData("/secure/any-of-policies", "ops", null, HttpStatusCode.NoContent)]
    [InlineData("/secure/any-of-policies", "admin", null, HttpStatusCode.NoContent)]
    [InlineData("/secure/any-of-policies", "user", null, HttpStatusCode.Forbidden)]
    [InlineData("/secure/any-of", "ops", null, HttpStatusCode.NoContent)]
    [InlineData("/secure/any-of", "", "high", HttpStatusCode.NoContent)]
    [InlineData("/secure/any-of", "admin", "low", HttpStatusCode.Forbidden)]
    public async Task Authorization_rules_pass_and_fail(string path, string? role, string? level, HttpStatusCode expected)
    {
        var client = await TestApp.ClientAsync();
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        if (role is not null)
        {
            request.Headers.Add(FastControllersTestingDefaults.UserHeader, "ann");
            // The role header is sent only when a role is named.
            if (role.Length > 0) request.Headers.Add(FastControllersTestingDefaults.RoleHeader, role);
            if (level is not null) request.Headers.Add(FastControllersTestingDefaults.AccessLevelHeader, level);
        }

        Assert.Equal(expected, (await client.SendAsync(request)).StatusCode);
    }

    /// <summary>
    /// The issuer and audience set here must match the ones CallWithTokenAsync puts in its tokens.
    /// </summary>
    private static Task<(Microsoft.AspNetCore.Builder.WebApplication App, HttpClient Client)> StartJwtAsync(string key, TokenSigningStyle style) =>
        TestApp.StartAsync(services => services.AddFastControllersWithAuth(
            options =>
            {
                options.SigningKey = key;
                options.SigningStyle = style;
            },
            jwt =>
            {
                jwt.TokenValidationParameters.ValidIssuer = "tests";
                jwt.TokenValidationParameters.ValidAudience = "api";
            },
            options => options.Scan(typeof(TestApp).Assembly)));

    private static async Task<HttpStatusCode> CallWithTokenAsync(HttpClient client, string signingKey, DateTimeOffset? expireAt = null)
    {
        var token = JwtBearer.CreateToken(options =>
        {
            // A null expireAt keeps the builder's own default expiry.
            options.ExpireAt = expireAt ?? options.ExpireAt;
            options.Issuer = "tests";
            options.Audience = "api";
            options.SigningKey = signingKey;
            // The admin role meets the Roles("admin", "root") rule of /secure/roles, so a valid
            // token gives 204.
            options.User.Roles.Add("admin");
            options.User[System.Security.Claims.ClaimTypes.Name] = "ann";
        });
        var request = new HttpRequestMessage(HttpMethod.Get, "/secure/roles");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return (await client.SendAsync(request)).StatusCode;
    }

    [Fact]
    public async Task Jwt_with_a_symmetric_key_accepts_its_own_tokens_only()
    {
        var (_, client) = await StartJwtAsync(Key, TokenSigningStyle.Symmetric);

        Assert.Equal(HttpStatusCode.NoContent, await CallWithTokenAsync(client, Key));
        // A token signed with a different key fails signature checks and gives 401.
        Assert.Equal(HttpStatusCode.Unauthorized, await CallWithTokenAsync(client, Key + "-other"));
        // A token that expired an hour ago is refused with 401 even though its key is right.
        Assert.Equal(HttpStatusCode.Unauthorized, await CallWithTokenAsync(client, Key, DateTimeOffset.UtcNow.AddHours(-1)));
    }

    [Fact]
    public async Task Jwt_with_a_base64_key_decodes_it()
    {
        // The server gets the base64 form while tokens are signed with the raw key, so a match
        // proves that the server decodes the key first.
        var (_, client) = await StartJwtAsync(Convert.ToBase64String(Encoding.UTF8.GetBytes(Key)), TokenSigningStyle.Base64Symmetric);

        Assert.Equal(HttpStatusCode.NoContent, await CallWithTokenAsync(client, Key));
        Assert.Equal(HttpStatusCode.Unauthorized, await CallWithTokenAsync(client, Key + "-other"));
    }

    [Fact]
    public void Blank_signing_key_throws()
    {
        // A key of only whitespace throws when the services are added, not at the first request.
        Assert.Throws<ArgumentException>(() => new ServiceCollection().AddFastControllersWithAuth(options => options.SigningKey = " "));
    }
}
