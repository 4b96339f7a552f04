/*
 * Builds and starts an ASP.NET Core host for tests and returns the running app with an HttpClient
 * aimed at it. Unless a services callback is given, it registers fast controllers scanned from
 * this assembly, test authentication that builds each request's user from headers, and two
 * role-based policies. The app is built, optionally configured, mapped and only then started,
 * before the client is created.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using SELVILOR.FastControllers.Extensions;
using SELVILOR.FastControllers.Testing;

namespace SELVILOR.FastControllers.Tests;

/// <summary>
/// Starts an in-memory web app the way a consumer does: AddFastControllers* scanning this
/// assembly, then MapFastControllers.
/// </summary>
public static class TestApp
{
    public static async Task<(WebApplication App, HttpClient Client)> StartAsync(
        Action<IServiceCollection>? services = null,
        Action<FastControllersMapOptions>? map = null,
        bool kestrel = false,
        Action<WebApplication>? configureApp = null)
    {
        var builder = WebApplication.CreateBuilder();
        if (kestrel)
        {
            // Port 0 lets the operating system choose a free port, and the bound address is read
            // back from app.Urls once started.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
        }
        else
        {
            builder.WebHost.UseTestServer();
        }

        if (services is null)
        {
            builder.Services.AddFastControllersTestAuth(HeaderPrincipal,
                configureFastControllers: options => options.Scan(typeof(TestApp).Assembly),
                configureAuthorization: options =>
                {
                    options.AddPolicy("admin-policy", policy => policy.RequireRole("admin"));
                    options.AddPolicy("ops-policy", policy => policy.RequireRole("ops"));
                });
        }
        else
        {
            // A custom callback replaces the default registration entirely, so it must add
            // scanning and authentication itself.
            services(builder.Services);
        }

        var app = builder.Build();
        configureApp?.Invoke(app);
        // A null map becomes an empty callback, so mapping always runs with default options.
        app.MapFastControllers(map ?? (_ => { }));
        await app.StartAsync();
        // Kestrel needs a socket-based client at the bound address; the test server's client sends
        // requests in memory.
        return (app, kestrel ? new HttpClient { BaseAddress = new Uri(app.Urls.First()) } : app.GetTestClient());
    }

    /// <summary>
    /// Uses default services and keeps only the client, dropping the app handle.
    /// </summary>
    public static async Task<HttpClient> ClientAsync(Action<FastControllersMapOptions>? map = null) =>
        (await StartAsync(map: map)).Client;

    /// <summary>
    /// The user named by the X-Test-User header, with the roles of X-Test-Role and the "level"
    /// claim of X-Test-Access-Level; no user without the header.
    /// </summary>
    private static ClaimsPrincipal? HeaderPrincipal(HttpContext context)
    {
        var headers = context.Request.Headers;
        if (!headers.TryGetValue(FastControllersTestingDefaults.UserHeader, out var user))
        {
            return null;
        }

        var claims = new List<Claim> { new(ClaimTypes.Name, user.ToString()) };
        // Each header value becomes its own claim, and an absent header adds none.
        claims.AddRange(headers[FastControllersTestingDefaults.RoleHeader].Select(role => new Claim(ClaimTypes.Role, role!)));
        claims.AddRange(headers[FastControllersTestingDefaults.AccessLevelHeader].Select(level => new Claim("level", level!)));
        return new ClaimsPrincipal(new ClaimsIdentity(claims, FastControllersTestingDefaults.Scheme));
    }
}
