/*
 * Fixes the response type to NoResponse for controllers that only take a TRequest.
 */
using Microsoft.AspNetCore.Http;

namespace SELVILOR.FastControllers.Abstractions;

public abstract class FastControllerWithRequest<TRequest>
    : FastController<TRequest, NoResponse>
{
    /// <summary>
    /// Redeclared abstract, so each concrete subclass must implement it.
    /// </summary>
    public abstract override Task<IResult> HandleAsync(
        TRequest req,
        CancellationToken ct);
}
