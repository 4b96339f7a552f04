/*
 * Authenticates each request as whatever principal the configured factory returns for the current
 * HttpContext. On success it issues a ticket under this handler's scheme name.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Http;

namespace SELVILOR.FastControllers.Testing;

internal sealed class FastControllersTestAuthenticationHandler
    : AuthenticationHandler<FastControllersTestAuthenticationOptions>
{
    public FastControllersTestAuthenticationHandler(
        IOptionsMonitor<FastControllersTestAuthenticationOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder)
        : base(options, logger, encoder)
    {
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var principal = Options.PrincipalFactory?.Invoke(Context);
        // A missing factory or a null principal gives NoResult rather than Fail, so the request
        // stays unauthenticated under this scheme without raising an error.
        if (principal is null)
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        var ticket = new AuthenticationTicket(principal, Scheme.Name);
        return Task.FromResult(AuthenticateResult.Success(ticket));
    }
}
