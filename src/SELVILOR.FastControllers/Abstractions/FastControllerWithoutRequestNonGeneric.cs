/*
 * Like the generic variant but with NoResponse; the NoRequest argument is dropped before calling
 * the token-only HandleAsync.
 */
using Microsoft.AspNetCore.Http;

namespace SELVILOR.FastControllers.Abstractions;

public abstract class FastControllerWithoutRequest : FastController<NoRequest>
{
    public sealed override Task<IResult> HandleAsync(NoRequest req, CancellationToken ct) => HandleAsync(ct);

    public abstract Task<IResult> HandleAsync(CancellationToken ct);
}
