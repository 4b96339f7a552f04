/*
 * Requires the request type to implement IHasFields; subclasses still implement HandleAsync.
 */
using Microsoft.AspNetCore.Http;

namespace SELVILOR.FastControllers.Abstractions;

public abstract class FastControllerWithFields<TRequest, TResponse> : FastController<TRequest, TResponse>
    where TRequest : IHasFields
{
    public abstract override Task<IResult> HandleAsync(TRequest req, CancellationToken ct);
}
