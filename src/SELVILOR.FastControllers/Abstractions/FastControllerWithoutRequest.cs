/*
 * Uses NoRequest as the request type; the sealed two-argument HandleAsync discards it and forwards
 * to the token-only overload that subclasses implement.
 */
using Microsoft.AspNetCore.Http;

namespace SELVILOR.FastControllers.Abstractions;

public abstract class FastControllerWithoutRequest<TResponse> : FastController<NoRequest, TResponse>
{
    public sealed override Task<IResult> HandleAsync(NoRequest req, CancellationToken ct) => HandleAsync(ct);

    public abstract Task<IResult> HandleAsync(CancellationToken ct);
}
