namespace SELVILOR.FastControllers.Testing;

/// <summary>
/// Immutable route declaration captured without constructing an endpoint instance.
/// </summary>
/// <param name="Route">
/// Full route template assigned to the endpoint.
/// </param>
/// <param name="HttpMethods">
/// HTTP methods that should invoke the endpoint.
/// </param>
/// <param name="Name">
/// Optional named endpoint label used by routing APIs.
/// </param>
/// <param name="Tags">
/// OpenAPI tags configured for the endpoint.
/// </param>
/// <param name="AllowsAnonymous">
/// True when the endpoint explicitly allows anonymous access.
/// </param>
/// <param name="RequiresAuthorization">
/// True when the endpoint has authorization requirements.
/// </param>
/// <param name="Roles">
/// Roles required by the endpoint authorization metadata.
/// </param>
/// <param name="Policies">
/// Authorization policies required by the endpoint.
/// </param>
/// <param name="AnyOfPolicies">
/// Authorization policies satisfied if at least one policy succeeds.
/// </param>
/// <param name="AnyOfInlineAlternatives">
/// Count of inline authorization alternatives satisfied if at least one succeeds.
/// </param>
/// <param name="Summary">
/// OpenAPI summary metadata for the endpoint.
/// </param>
/// <param name="Description">
/// OpenAPI description metadata for the endpoint.
/// </param>
/// <param name="ProducedResponses">
/// Optional declared response metadata used by execution helpers for content reasoning.
/// </param>
public sealed record FastControllerRouteDefinition(
    string Route,
    IReadOnlyList<string> HttpMethods,
    string? Name,
    IReadOnlyList<string> Tags,
    bool AllowsAnonymous,
    bool RequiresAuthorization,
    IReadOnlyList<string> Roles,
    IReadOnlyList<string> Policies,
    IReadOnlyList<string> AnyOfPolicies,
    int AnyOfInlineAlternatives,
    string? Summary = null,
    string? Description = null,
    IReadOnlyList<ProducedResponseDefinition>? ProducedResponses = null);

/// <summary>
/// Declared response contract used to aid direct execution conversion checks.
/// </summary>
/// <param name="StatusCode">
/// Status code declared by <see cref="Microsoft.AspNetCore.Mvc.ProducesResponseTypeAttribute"/>.
/// </param>
/// <param name="ResponseType">
/// Response model/type for the status code.
/// </param>
/// <param name="ContentTypes">
/// Zero or more declared content types.
/// </param>
/// <param name="IsProblem">
/// True for ProblemDetails-style responses.
/// </param>
/// <param name="IsValidationProblem">
/// True for ValidationProblemDetails-style responses.
/// </param>
public sealed record ProducedResponseDefinition(
    int StatusCode,
    Type? ResponseType,
    IReadOnlyList<string> ContentTypes,
    bool IsProblem,
    bool IsValidationProblem);
