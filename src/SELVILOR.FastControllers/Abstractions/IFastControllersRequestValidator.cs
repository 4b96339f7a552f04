using Microsoft.AspNetCore.Http;

namespace SELVILOR.FastControllers.Abstractions;

/// <summary>
/// Service validation strategy for FastControllers requests.
/// </summary>
public interface IFastControllersRequestValidator
{
    /// <summary>
    /// Generic over TRequest so one registered validator serves every request type.
    /// </summary>
    Task<IDictionary<string, string[]>> ValidateAsync<TRequest>(TRequest request, HttpContext httpContext,
        CancellationToken ct);
}
