using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection;
using SELVILOR.FastControllers.Extensions;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace SELVILOR.FastControllers.Testing;

/// <summary>
/// Registration helpers for integration tests using WebApplicationFactory.
/// </summary>
public static class FastControllersIntegrationTestingExtensions
{
    /// <summary>
    /// Registers FastControllers with a test authentication scheme and replaceable principal source.
    /// </summary>
    /// <param name="services">
    /// Service collection used to register scheme options.
    /// </param>
    /// <param name="principalFactory">
    /// Projects the current request into a <see cref="ClaimsPrincipal"/> for test scenarios.
    /// </param>
    /// <param name="scheme">
    /// Authentication scheme name used in the test.
    /// </param>
    /// <param name="configureFastControllers">
    /// Additional FastControllers options to apply during registration.
    /// </param>
    /// <param name="configureAuthorization">
    /// Optional authorization policy configurator.
    /// </param>
    /// <returns>
    /// The updated <see cref="IServiceCollection"/> for fluent chaining.
    /// </returns>
    public static IServiceCollection AddFastControllersTestAuth(
        this IServiceCollection services,
        Func<HttpContext, ClaimsPrincipal?> principalFactory,
        string scheme = "FastControllersTest",
        Action<FastControllersOptions>? configureFastControllers = null,
        Action<Microsoft.AspNetCore.Authorization.AuthorizationOptions>? configureAuthorization = null)
    {
        // The same scheme name both registers the handler and is passed to the auth setup, so the
        // two cannot drift apart when a test supplies its own name.
        return services.AddFastControllersWithAuth(
            scheme,
            authentication =>
            {
                // The scheme is added inside the authentication callback so it lands in the same
                // builder that the auth setup creates.
                authentication.AddScheme<
                    FastControllersTestAuthenticationOptions,
                    FastControllersTestAuthenticationHandler>(
                    scheme,
                    options =>
                    {
                        // The factory is captured once at registration and read again on every
                        // request, so it can read headers or other request state each time it
                        // runs.
                        options.PrincipalFactory = principalFactory;
                    });
            },
            configureFastControllers,
            configureAuthorization);
    }
}
