/*
 * Contract for types that register their own routes on a route builder.
 */
using Microsoft.AspNetCore.Routing;

namespace SELVILOR.FastControllers.Abstractions;

public interface IEndpoint
{
    void MapEndpoint(IEndpointRouteBuilder app);
}
