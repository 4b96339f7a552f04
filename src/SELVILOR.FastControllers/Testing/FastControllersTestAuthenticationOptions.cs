using Microsoft.AspNetCore.Authentication;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace SELVILOR.FastControllers.Testing;

/// <summary>
/// Options used by the FastControllers test authentication scheme.
/// </summary>
public sealed class FastControllersTestAuthenticationOptions : AuthenticationSchemeOptions
{
    /// <summary>
    /// Projects the current request into a <see cref="ClaimsPrincipal"/> for a test authentication scheme.
    /// </summary>
    public Func<HttpContext, ClaimsPrincipal?>? PrincipalFactory { get; set; }
}
