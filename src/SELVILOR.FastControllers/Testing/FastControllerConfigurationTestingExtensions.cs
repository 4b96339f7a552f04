/*
 * Maps one IEndpoint into a throwaway WebApplication, reads the metadata of the last RouteEndpoint
 * it produces, and flattens that metadata into a FastControllerRouteDefinition. The Should*
 * methods each compare part of that definition with an expected value. On a mismatch they throw
 * InvalidOperationException naming both the expected and the actual value; otherwise they return
 * the same definition, so checks chain fluently. The AssertConfigured overloads build the
 * definition and hand it to a caller's delegate, typically a chain of Should* calls. Routes pass
 * through NormalizeRoute on both sides of a comparison, so leading and trailing slashes never
 * decide a match.
 */
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Metadata;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using SELVILOR.FastControllers.Abstractions;

namespace SELVILOR.FastControllers.Testing;

public static class FastControllerConfigurationTestingExtensions
{
    /// <summary>
    /// Any exception thrown by the delegate propagates to the caller unchanged. Nothing is
    /// returned, so this overload suits blocks of statements.
    /// </summary>
    public static void AssertConfigured(
        this IEndpoint endpoint,
        Action<FastControllerRouteDefinition> assert)
    {
        // The delegate is checked before the app is built, so a null delegate fails without ever
        // calling MapEndpoint.
        ArgumentNullException.ThrowIfNull(assert);
        assert(endpoint.GetRouteDefinition());
    }

    /// <summary>
    /// Returns whatever the delegate returns, which lets a lambda whose body is a Should* chain
    /// hand the final definition back for further checks.
    /// </summary>
    public static FastControllerRouteDefinition AssertConfigured(
        this IEndpoint endpoint,
        Func<FastControllerRouteDefinition, FastControllerRouteDefinition> assert)
    {
        ArgumentNullException.ThrowIfNull(assert);
        return assert(endpoint.GetRouteDefinition());
    }

    public static FastControllerRouteDefinition GetRouteDefinition(this IEndpoint endpoint)
    {
        // A new app is built on every call, so endpoints mapped by an earlier call never show up
        // here. Only authorization services are registered. The app is disposed on return, which
        // releases its configuration file watchers.
        var builder = WebApplication.CreateBuilder();
        builder.Services.AddAuthorization();

        using var app = builder.Build();
        // The app is never run. MapEndpoint only registers routes, and what follows reads their
        // metadata.
        endpoint.MapEndpoint(app);

        // Only the last RouteEndpoint across all data sources is described, so an endpoint that
        // maps several routes is judged by the final one. If none is mapped, Last throws
        // InvalidOperationException.
        var routeEndpoint = ((IEndpointRouteBuilder)app).DataSources
            .SelectMany(source => source.Endpoints)
            .OfType<RouteEndpoint>()
            .Last();

        // GetMetadata returns the last matching entry, so when a value such as the name is set
        // twice, the later setting is the one reported.
        var httpMethodMetadata = routeEndpoint.Metadata.GetMetadata<IHttpMethodMetadata>();
        var routeNameMetadata = routeEndpoint.Metadata.GetMetadata<IEndpointNameMetadata>();
        var tagsMetadata = routeEndpoint.Metadata.GetMetadata<ITagsMetadata>();
        var summaryMetadata = routeEndpoint.Metadata.GetMetadata<IEndpointSummaryMetadata>();
        var descriptionMetadata = routeEndpoint.Metadata.GetMetadata<IEndpointDescriptionMetadata>();
        var allowAnonymousMetadata = routeEndpoint.Metadata.GetMetadata<IAllowAnonymous>();
        var producedResponses = routeEndpoint.Metadata
            .GetOrderedMetadata<IProducesResponseTypeMetadata>()
            .Select(metadata =>
            {
                var responseType = metadata.Type;
                // Worked cases: a response typed HttpValidationProblemDetails sets both flags;
                // ProblemDetails or a subclass sets IsProblem only; an untyped entry such as a
                // bare 204 sets neither.
                var isValidationProblem = responseType is not null &&
                    typeof(HttpValidationProblemDetails).IsAssignableFrom(responseType);
                var isProblem = isValidationProblem ||
                    (responseType is not null && typeof(ProblemDetails).IsAssignableFrom(responseType));

                return new ProducedResponseDefinition(
                    metadata.StatusCode,
                    responseType,
                    metadata.ContentTypes?.ToArray() ?? [],
                    isProblem,
                    isValidationProblem);
            })
            .ToArray();
        // Collects every IAuthorizeData entry, so roles and policies from several attributes or
        // RequireAuthorization calls are merged below.
        var authorizeMetadata = routeEndpoint.Metadata.GetOrderedMetadata<IAuthorizeData>();
        // Roles strings are comma lists. For "Admin, editor" plus "admin", the split and trim give
        // Admin, editor, admin, and the case-insensitive Distinct keeps the first spelling seen:
        // [Admin, editor].
        var roles = authorizeMetadata
            .Where(data => !string.IsNullOrWhiteSpace(data.Roles))
            .SelectMany(data => data.Roles!.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Policy names are taken whole, not split on commas, and are deduplicated
        // case-insensitively.
        var policies = authorizeMetadata
            .Where(data => !string.IsNullOrWhiteSpace(data.Policy))
            .Select(data => data.Policy!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var authorizationPolicy = routeEndpoint.Metadata.GetMetadata<AuthorizationPolicy>();
        // AnyOf requirements are read only from an AuthorizationPolicy object in the metadata.
        // Without one, both AnyOf values end up empty or zero.
        var anyOfRequirements = authorizationPolicy?.Requirements
            .OfType<Internal.AnyOfAuthorizationRequirement>()
            .ToArray() ?? [];
        var anyOfPolicies = anyOfRequirements
            .SelectMany(requirement => requirement.PolicyNames)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Counts inline alternatives across all AnyOf requirements. Two requirements with 2 and 1
        // requirement sets give 3.
        var anyOfInlineAlternatives = anyOfRequirements.Sum(requirement => requirement.RequirementSets.Count);
        // AllowsAnonymous is recorded separately, so an endpoint can report both requiring
        // authorization and allowing anonymous access.
        var requiresAuthorization = authorizeMetadata.Count > 0 || authorizationPolicy is not null;

        return new FastControllerRouteDefinition(
            NormalizeRoute(routeEndpoint.RoutePattern.RawText),
            httpMethodMetadata?.HttpMethods?.ToArray() ?? [],
            routeNameMetadata?.EndpointName,
            tagsMetadata?.Tags?.ToArray() ?? [],
            allowAnonymousMetadata is not null,
            requiresAuthorization,
            roles,
            policies,
            anyOfPolicies,
            anyOfInlineAlternatives,
            summaryMetadata?.Summary,
            descriptionMetadata?.Description,
            producedResponses);
    }

    public static FastControllerRouteDefinition ShouldUseVerb(
        this FastControllerRouteDefinition definition,
        string httpMethod)
    {
        // Matching ignores case, so "get" passes against "GET". An endpoint with no method
        // metadata has an empty list and always fails here.
        if (!definition.HttpMethods.Contains(httpMethod, StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Expected verb '{httpMethod}', but got [{string.Join(", ", definition.HttpMethods)}].");
        }

        return definition;
    }

    public static FastControllerRouteDefinition ShouldUseRoute(
        this FastControllerRouteDefinition definition,
        string route)
    {
        // "api/v1/orders/" and "/API/v1/orders" compare equal. Parameter text is compared raw, so
        // "{id}" and "{id:int}" differ.
        var normalizedRoute = NormalizeRoute(route);
        if (!string.Equals(definition.Route, normalizedRoute, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Expected route '{normalizedRoute}', but got '{definition.Route}'.");
        }

        return definition;
    }

    public static FastControllerRouteDefinition ShouldUseGroup(
        this FastControllerRouteDefinition definition,
        string group)
    {
        // The group is the first path segment: "/api/v1/orders" gives "api". The root route gives
        // an empty string, which only "" or "/" matches.
        var normalizedGroup = group.Trim('/');
        var producedGroup = definition.Route.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault() ?? string.Empty;

        if (!string.Equals(producedGroup, normalizedGroup, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Expected group '{normalizedGroup}', but got '{producedGroup}'.");
        }

        return definition;
    }

    public static FastControllerRouteDefinition ShouldUseVersion(
        this FastControllerRouteDefinition definition,
        int major)
    {
        // Takes the first segment that is "v" followed by text int.TryParse accepts.
        // "/api/v2/orders" yields "v2". A bare "v" is skipped because an empty string does not
        // parse. "v02" is found but does not equal "v2", so it throws.
        var producedVersion = definition.Route.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(segment =>
                segment.StartsWith("v", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(segment[1..], out _));

        var expectedVersion = $"v{major}";
        if (!string.Equals(producedVersion, expectedVersion, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Expected version '{expectedVersion}', but got '{producedVersion ?? "<none>"}'.");
        }

        return definition;
    }

    public static FastControllerRouteDefinition ShouldUseName(
        this FastControllerRouteDefinition definition,
        string name)
    {
        // Unlike tags, roles and policies, the name comparison is ordinal and case-sensitive.
        if (!string.Equals(definition.Name, name, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Expected endpoint name '{name}', but got '{definition.Name ?? "<null>"}'.");
        }

        return definition;
    }

    public static FastControllerRouteDefinition ShouldHaveTag(
        this FastControllerRouteDefinition definition,
        string tag)
    {
        if (!definition.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Expected tag '{tag}', but tags are [{string.Join(", ", definition.Tags)}].");
        }

        return definition;
    }

    public static FastControllerRouteDefinition ShouldAllowAnonymous(
        this FastControllerRouteDefinition definition)
    {
        // Reflects only the presence of IAllowAnonymous metadata, regardless of any authorization
        // metadata.
        if (!definition.AllowsAnonymous)
        {
            throw new InvalidOperationException("Expected endpoint to allow anonymous access.");
        }

        return definition;
    }

    public static FastControllerRouteDefinition ShouldRequireAuthorization(
        this FastControllerRouteDefinition definition)
    {
        // Passes whenever any IAuthorizeData or AuthorizationPolicy was found, even if anonymous
        // access is also allowed.
        if (!definition.RequiresAuthorization)
        {
            throw new InvalidOperationException("Expected endpoint to require authorization.");
        }

        return definition;
    }

    public static FastControllerRouteDefinition ShouldRequireRole(
        this FastControllerRouteDefinition definition,
        string role)
    {
        // Roles were split earlier, so "Admin" passes for an endpoint whose attribute said
        // "Admin,Editor".
        if (!definition.Roles.Contains(role, StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Expected role '{role}', but roles are [{string.Join(", ", definition.Roles)}].");
        }

        return definition;
    }

    public static FastControllerRouteDefinition ShouldRequirePolicy(
        this FastControllerRouteDefinition definition,
        string policy)
    {
        // Only checks policies named through IAuthorizeData. AnyOf policy names are checked by the
        // AnyOf methods.
        if (!definition.Policies.Contains(policy, StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Expected policy '{policy}', but policies are [{string.Join(", ", definition.Policies)}].");
        }

        return definition;
    }

    public static FastControllerRouteDefinition ShouldRequireAnyOfPolicy(
        this FastControllerRouteDefinition definition,
        string policy)
    {
        if (!definition.AnyOfPolicies.Contains(policy, StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Expected AnyOf policy '{policy}', but AnyOf policies are [{string.Join(", ", definition.AnyOfPolicies)}].");
        }

        return definition;
    }

    public static FastControllerRouteDefinition ShouldRequireAnyOfPolicies(
        this FastControllerRouteDefinition definition,
        params string[] policies)
    {
        ArgumentNullException.ThrowIfNull(policies);
        if (policies.Length == 0)
        {
            throw new ArgumentException("At least one AnyOf policy must be provided.", nameof(policies));
        }

        // Blank names are dropped and case-insensitive duplicates are merged, so any difference in
        // length exposes bad input.
        var distinctExpected = policies
            .Where(policy => !string.IsNullOrWhiteSpace(policy))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Duplicates also trip this check. Passing "A" and "a" leaves one distinct name against
        // two given, so it throws this ArgumentException.
        if (distinctExpected.Length != policies.Length)
        {
            throw new ArgumentException("AnyOf policy names cannot be null, empty, or whitespace.", nameof(policies));
        }

        // This is a subset check: every expected name must be present, but extra AnyOf policies on
        // the endpoint are allowed.
        var missing = distinctExpected
            .Where(policy => !definition.AnyOfPolicies.Contains(policy, StringComparer.OrdinalIgnoreCase))
            .ToArray();

        if (missing.Length > 0)
        {
            throw new InvalidOperationException(
                $"Expected AnyOf policies [{string.Join(", ", distinctExpected)}], but missing [{string.Join(", ", missing)}]. " +
                $"Available AnyOf policies are [{string.Join(", ", definition.AnyOfPolicies)}].");
        }

        return definition;
    }

    public static FastControllerRouteDefinition ShouldRequireAnyOfAlternatives(
        this FastControllerRouteDefinition definition,
        int count)
    {
        // The count must match exactly. An endpoint without an AuthorizationPolicy reports 0.
        if (definition.AnyOfInlineAlternatives != count)
        {
            throw new InvalidOperationException(
                $"Expected AnyOf alternatives '{count}', but got '{definition.AnyOfInlineAlternatives}'.");
        }

        return definition;
    }

    public static FastControllerRouteDefinition ShouldHaveSummary(
        this FastControllerRouteDefinition definition,
        string summary)
    {
        // Exact, case-sensitive match. A definition with no summary fails for any non-null
        // expected text.
        if (!string.Equals(definition.Summary, summary, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Expected summary '{summary}', but got '{definition.Summary ?? "<null>"}'.");
        }

        return definition;
    }

    public static FastControllerRouteDefinition ShouldHaveDescription(
        this FastControllerRouteDefinition definition,
        string description)
    {
        if (!string.Equals(definition.Description, description, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Expected description '{description}', but got '{definition.Description ?? "<null>"}'.");
        }

        return definition;
    }

    public static FastControllerRouteDefinition ShouldProduce<T>(
        this FastControllerRouteDefinition definition,
        int statusCode)
    {
        // Uses IsAssignableFrom, so a base type matches a derived response type and
        // ShouldProduce<object> matches any typed entry. Untyped entries never match.
        var responseTypeName = typeof(T).Name;
        var matchingResponse = (definition.ProducedResponses ?? [])
            .Any(response => response.StatusCode == statusCode &&
                response.ResponseType is not null &&
                typeof(T).IsAssignableFrom(response.ResponseType));

        if (!matchingResponse)
        {
            throw new InvalidOperationException(
                $"Expected produced response '{responseTypeName}' with status '{statusCode}', but metadata did not contain a matching entry.");
        }

        return definition;
    }

    public static FastControllerRouteDefinition ShouldProduceProblem(
        this FastControllerRouteDefinition definition,
        int statusCode)
    {
        // IsProblem is also set for validation problems, so a 400 validation-problem entry
        // satisfies ShouldProduceProblem(400).
        var matchingProblem = (definition.ProducedResponses ?? [])
            .Any(response => response.StatusCode == statusCode && response.IsProblem);

        if (!matchingProblem)
        {
            throw new InvalidOperationException(
                $"Expected produced problem response with status '{statusCode}', but no matching problem metadata was found.");
        }

        return definition;
    }

    public static FastControllerRouteDefinition ShouldProduceValidationProblem(
        this FastControllerRouteDefinition definition,
        int statusCode = StatusCodes.Status400BadRequest)
    {
        // The status defaults to 400, the usual code for validation problem responses.
        var matchingValidationProblem = (definition.ProducedResponses ?? [])
            .Any(response => response.StatusCode == statusCode && response.IsValidationProblem);

        if (!matchingValidationProblem)
        {
            throw new InvalidOperationException(
                $"Expected produced validation problem response with status '{statusCode}', but no matching metadata was found.");
        }

        return definition;
    }

    private static string NormalizeRoute(string route)
    {
        // Null, empty or whitespace routes become "/". Otherwise every leading and trailing slash
        // is stripped and one leading slash is added: "//orders//" becomes "/orders". Inner
        // slashes are left as they are.
        if (string.IsNullOrWhiteSpace(route))
        {
            return "/";
        }

        return "/" + route.Trim('/');
    }
}
