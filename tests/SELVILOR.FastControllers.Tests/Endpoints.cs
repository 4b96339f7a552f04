/*
 * Endpoint classes used as fixtures, covering each base class and each HTTP verb. They also
 * exercise the binding sources, the result helpers and each form of authorization. Most return
 * fixed values, so tests can compare exact bodies and headers. The endpoints under secure/ leave
 * out AllowAnonymous so that their rules apply.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SELVILOR.FastControllers.Abstractions;

namespace SELVILOR.FastControllers.Tests;

// A consumer's endpoint classes; every test app scans this assembly and maps them all.

public sealed record Detail(string? Color, int Size);

/// <summary>
/// Members are nullable so field selection can drop them. Detail.Size is a plain int, so a
/// selection such as detail.color leaves it at 0 rather than removing it.
/// </summary>
public sealed record Item(int? Id, string? Name, Detail? Detail);

public sealed class ItemRequest : IHasFields
{
    public int Id { get; set; }

    public string Fields { get; set; } = "";
}

public sealed class GetItem : FastControllerWithFields<ItemRequest, Item>
{
    public override void Configure()
    {
        Get("items/{id}");
        AllowAnonymous();
        // Named sets the OpenAPI operationId, which the tests check is "GetItem".
        Named("GetItem");
        Summary("One item");
        Description("Reads one item by id.");
        Produces<Item>();
        ProducesProblem(StatusCodes.Status404NotFound);
        // This object appears as the default example of the 200 response in the OpenAPI document.
        Example(StatusCodes.Status200OK, new Item(7, "lamp", new Detail("red", 3)));
    }

    public override Task<IResult> HandleAsync(ItemRequest req, CancellationToken ct) =>
        Task.FromResult(Ok(new Item(req.Id, "lamp", new Detail("red", 3))));
}

public sealed class CreateItemRequest
{
    public string? Name { get; set; }
}

public sealed class CreateItem : FastController<CreateItemRequest, Item>
{
    public override void Configure()
    {
        Post("items");
        AllowAnonymous();
        // An explicit tag replaces the tag taken from the path segment.
        Tagged("catalog");
    }

    public override Task<IResult> HandleAsync(CreateItemRequest req, CancellationToken ct) =>
        Task.FromResult(Created("/items/9", new Item(9, req.Name, null)));
}

public sealed class GroupedPing : FastControllerWithoutRequest<string>
{
    public override void Configure()
    {
        Get("ping");
        // Group replaces the route prefix and Version the default version, so this maps to
        // /internal/v3/ping.
        Group("internal");
        Version(3);
        AllowAnonymous();
    }

    public override Task<IResult> HandleAsync(CancellationToken ct) => Task.FromResult(Ok("pong"));
}

/// <summary>
/// Answers with the verb that reached it; each subclass maps one verb.
/// </summary>
public abstract class VerbEndpoint : FastControllerWithoutRequest<string>
{
    /// <summary>
    /// Reads the verb from the live request, so each subclass only has to pick its verb and route.
    /// </summary>
    public override Task<IResult> HandleAsync(CancellationToken ct) => Task.FromResult(Ok(HttpContext.Request.Method));
}

public sealed class GetVerb : VerbEndpoint
{
    public override void Configure() { Get("verbs"); AllowAnonymous(); }
}

public sealed class PostVerb : VerbEndpoint
{
    public override void Configure() { Post("verbs"); AllowAnonymous(); }
}

public sealed class PutVerb : VerbEndpoint
{
    public override void Configure() { Put("verbs"); AllowAnonymous(); }
}

public sealed class DeleteVerb : VerbEndpoint
{
    public override void Configure() { Delete("verbs"); AllowAnonymous(); }
}

public sealed class PatchVerb : VerbEndpoint
{
    public override void Configure() { Patch("verbs"); AllowAnonymous(); }
}

public sealed class BindRequest
{
    /// <summary>
    /// The route value wins over an id in the body.
    /// </summary>
    [FromRoute(Name = "id")]
    public int Id { get; set; }

    [FromHeader(Name = "X-Tenant")]
    public string? Tenant { get; set; }

    /// <summary>
    /// Takes comma-separated values, repeated keys and ids[] keys.
    /// </summary>
    [FromQuery(Name = "ids")]
    public List<int> Ids { get; set; } = [];

    /// <summary>
    /// With no attribute, this is filled from the query on GET and from the body on POST.
    /// </summary>
    public string? Search { get; set; }

    /// <summary>
    /// This default comes back when the query value is blank or the body sends null.
    /// </summary>
    public string[]? Sort { get; set; } = ["name"];

    public int Page { get; set; } = 1;
}

public sealed class GetBound : FastController<BindRequest, BindRequest>
{
    public override void Configure() { Get("bind/{id}"); AllowAnonymous(); }

    public override Task<IResult> HandleAsync(BindRequest req, CancellationToken ct) => Task.FromResult(Ok(req));
}

public sealed class PostBound : FastController<BindRequest, BindRequest>
{
    public override void Configure() { Post("bind/{id}"); AllowAnonymous(); }

    public override Task<IResult> HandleAsync(BindRequest req, CancellationToken ct) => Task.FromResult(Ok(req));
}

public sealed class ProblemRequest
{
    public string Kind { get; set; } = "";
}

public sealed class Problems : FastController<ProblemRequest>
{
    public override void Configure() { Get("problems/{kind}"); AllowAnonymous(); }

    /// <summary>
    /// Maps each kind from the route to one helper, and any unlisted kind gives 204. Status 299 has
    /// no standard name, so its problem title is the generic "Error". The "file" case sends "a,b"
    /// as a text/csv download named items.csv.
    /// </summary>
    public override Task<IResult> HandleAsync(ProblemRequest req, CancellationToken ct) => Task.FromResult(req.Kind switch
    {
        "error" => ThrowError("boom", StatusCodes.Status409Conflict),
        "unknown-code" => ThrowError("odd", 299),
        "not-found" => NotFoundProblem("no item"),
        "validation" => ValidationProblem(new Dictionary<string, string[]> { ["name"] = ["required"] }),
        "file" => Ok("a,b", "text/csv", "items.csv"),
        "accepted" => Respond(StatusCodes.Status202Accepted, "queued"),
        _ => NoContent()
    });
}

public sealed class Twice : FastControllerWithoutRequest<int>
{
    /// <summary>
    /// The int constraint keeps non-numbers from matching. Route&lt;int&gt; reads the value without
    /// a request type, so 21 gives 42.
    /// </summary>
    public override void Configure() { Get("twice/{n:int}"); AllowAnonymous(); }

    public override Task<IResult> HandleAsync(CancellationToken ct) => Task.FromResult(Ok(Route<int>("n") * 2));
}

public sealed class Touch : FastController
{
    public override void Configure() { Put("touch"); AllowAnonymous(); }

    public override Task<IResult> HandleAsync(CancellationToken ct) => Task.FromResult(NoContent());
}

public sealed class SignedInOnly : FastController
{
    /// <summary>
    /// Without AllowAnonymous or any rule, this needs a signed-in user: 401 without one, 204 with
    /// one.
    /// </summary>
    public override void Configure() => Get("secure/default");

    public override Task<IResult> HandleAsync(CancellationToken ct) => Task.FromResult(NoContent());
}

public sealed class AdminsOnly : FastController
{
    /// <summary>
    /// Either role is enough.
    /// </summary>
    public override void Configure() { Get("secure/roles"); Roles("admin", "root"); }

    public override Task<IResult> HandleAsync(CancellationToken ct) => Task.FromResult(NoContent());
}

public sealed class AdminPolicy : FastController
{
    public override void Configure() { Get("secure/policy"); Policy("admin-policy"); }

    public override Task<IResult> HandleAsync(CancellationToken ct) => Task.FromResult(NoContent());
}

public sealed class EitherPolicy : FastController
{
    /// <summary>
    /// Passes when either named policy passes.
    /// </summary>
    public override void Configure() { Get("secure/any-of-policies"); AnyOfPolicies("admin-policy", "ops-policy"); }

    public override Task<IResult> HandleAsync(CancellationToken ct) => Task.FromResult(NoContent());
}

public sealed class EitherInline : FastController
{
    public override void Configure()
    {
        Get("secure/any-of");
        // Two inline alternatives, where either the ops role or a level claim equal to high lets
        // the caller in.
        AnyOf(policy => policy.RequireRole("ops"), policy => policy.RequireClaim("level", "high"));
    }

    public override Task<IResult> HandleAsync(CancellationToken ct) => Task.FromResult(NoContent());
}
