/*
 * Fixes the response type to NoResponse; subclasses must still implement HandleAsync for their
 * request.
 */
using Microsoft.AspNetCore.Http;

namespace SELVILOR.FastControllers.Abstractions;

public abstract class FastController<TRequest> : FastController<TRequest, NoResponse>
{
    public abstract override Task<IResult> HandleAsync(TRequest req, CancellationToken ct);
}
