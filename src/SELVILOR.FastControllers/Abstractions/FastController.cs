/*
 * Maps an HTTP endpoint whose behaviour a subclass declares in Configure, and runs it for each
 * request. MapEndpoint calls Configure, builds the route from the endpoint's own settings and any
 * global defaults, registers one handler for the chosen verb, and then applies metadata,
 * authorization and deferred conventions. For each request, the handler gets an endpoint instance
 * from RequestServices and binds TRequest from the JSON body, route, query or headers. It then
 * fills empty collection properties with their declared defaults, runs an optional validator, and
 * calls the subclass's HandleAsync. ApplyEndpointRouteDefaults must run before MapEndpoint for the
 * global prefix, version and grouping to shape the route. The response helpers wrap the
 * framework's Results and project JSON bodies when the request implements IHasFields.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OpenApi;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using Microsoft.OpenApi;
using SELVILOR.FastControllers.Internal;

namespace SELVILOR.FastControllers.Abstractions;

/// <summary>
/// Configuration fields are filled on the instance that MapEndpoint runs on. The per-request fields
/// are set only on the instance that handles a request.
/// </summary>
public abstract class FastController<TRequest, TResponse> : IEndpoint, IEndpointRouteDefaultsAware
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching, and null
    /// properties are left out of the output. The same options are used to read request bodies,
    /// write responses and serialize OpenAPI examples.
    /// </summary>
    private static readonly JsonSerializerOptions DefaultJsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Both per-request fields are set only for the duration of the internal HandleAsync and
    /// restored afterwards. Outside that window, HttpContext throws and the request-less Respond
    /// overloads see null, so no field projection happens.
    /// </summary>
    private HttpContext? _currentHttpContext;
    private TRequest? _currentRequest;
    /// <summary>
    /// Holds the concrete subclass type, which is the service type each request resolves from DI.
    /// </summary>
    private readonly Type _endpointType;
    /// <summary>
    /// If Configure never calls a verb method, the endpoint maps as GET on "/".
    /// </summary>
    private HttpMethod _httpMethod = HttpMethod.Get;
    private string _route = "/";
    private string? _name;
    private string? _groupPrefix;
    private int? _version;
    private string[] _tags = [];
    /// <summary>
    /// These flags let an explicit Group or Version win over the global defaults, even if the
    /// global value is set later.
    /// </summary>
    private bool _hasExplicitGroupPrefix;
    private bool _hasExplicitVersion;
    private string? _globalRoutePrefix;
    private int? _globalDefaultVersion;
    private int? _globalPathSegmentGrouping;
    private string _globalVersionPrefix = "v";
    /// <summary>
    /// Recomputed on every BuildRoute. It is used as the tag only when no explicit tags were given.
    /// </summary>
    private string? _extractedSegmentGroup;
    private bool _allowAnonymous;
    private string[] _roles = [];
    private Action<AuthorizationPolicyBuilder>[] _inlinePolicies = [];
    private string[] _policies = [];
    private string[] _anyOfPolicies = [];
    private Action<AuthorizationPolicyBuilder>[] _anyOfInlinePolicies = [];
    private string? _summary;
    private string? _description;
    /// <summary>
    /// Conventions and transforms are queued by Configure and replayed against the builder only
    /// inside MapEndpoint, once the builder exists.
    /// </summary>
    private readonly List<Action<RouteHandlerBuilder>> _routeBuilderConventions = [];
    private readonly List<Action<OpenApiOperation>> _openApiTransforms = [];

    protected FastController()
    {
        // GetType returns the most-derived type, so a subclass of a subclass is still resolved as
        // itself.
        _endpointType = GetType();
    }

    public abstract void Configure();

    public abstract Task<IResult> HandleAsync(TRequest req, CancellationToken ct);

    /// <summary>
    /// Throws instead of returning null, so handler code outside a request fails fast with a clear
    /// message.
    /// </summary>
    protected HttpContext HttpContext =>
        _currentHttpContext ?? throw new InvalidOperationException("HttpContext is only available while handling a request.");

    /// <summary>
    /// Reads a route value and converts it to TValue. A value already of that type is returned as
    /// is. Otherwise its invariant string form goes through the type's TypeConverter, then
    /// Convert.ChangeType. For example, a route value "42" asked for as int is not an int, so
    /// Int32Converter turns it into 42. A missing, null or blank value throws, and so does any
    /// conversion failure, wrapped with the name and text.
    /// </summary>
    protected TValue Route<TValue>(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Route parameter name cannot be empty.", nameof(name));
        }

        if (!HttpContext.Request.RouteValues.TryGetValue(name, out var raw) || raw is null)
        {
            throw new InvalidOperationException($"Required route value '{name}' was not found.");
        }

        if (raw is TValue typed)
        {
            return typed;
        }

        var text = Convert.ToString(raw, CultureInfo.InvariantCulture);
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new InvalidOperationException($"Route value '{name}' is empty.");
        }

        try
        {
            // TypeDescriptor handles types such as Guid and DateTime that Convert.ChangeType
            // cannot parse from a string.
            var converter = TypeDescriptor.GetConverter(typeof(TValue));
            if (converter.CanConvertFrom(typeof(string)))
            {
                var converted = converter.ConvertFromInvariantString(text);
                if (converted is TValue convertedTyped)
                {
                    return convertedTyped;
                }
            }

            // Reached when no converter accepts strings or the converted object is not a TValue.
            // It uses the raw object, not the text.
            return (TValue)Convert.ChangeType(raw, typeof(TValue), CultureInfo.InvariantCulture);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Route value '{name}' with value '{text}' cannot be converted to '{typeof(TValue).Name}'.", ex);
        }
    }

    /// <summary>
    /// Call this once per endpoint at startup. Configure runs here, so any setting it makes must be
    /// in place before the route is built and the handler is mapped.
    /// </summary>
    public void MapEndpoint(IEndpointRouteBuilder app)
    {
        Configure();
        var route = BuildRoute();
        RouteHandlerBuilder builder = IsNoRequestEndpoint()
            ? MapWithoutRequest(app, route)
            : MapWithRequest(app, route);

        if (!string.IsNullOrWhiteSpace(_name))
        {
            builder.WithName(_name);
        }

        // Explicit tags win. Otherwise the path segment picked out by global grouping becomes the
        // single tag.
        if (_tags.Length > 0)
        {
            builder.WithTags(_tags);
        }
        else if (!string.IsNullOrWhiteSpace(_extractedSegmentGroup))
        {
            builder.WithTags(_extractedSegmentGroup);
        }

        if (!string.IsNullOrWhiteSpace(_summary))
        {
            builder.WithSummary(_summary);
        }

        if (!string.IsNullOrWhiteSpace(_description))
        {
            builder.WithDescription(_description);
        }

        // AllowAnonymous skips ApplyAuthorization entirely, so any roles or policies set alongside
        // it have no effect.
        if (_allowAnonymous)
        {
            builder.AllowAnonymous();
        }
        else
        {
            ApplyAuthorization(builder);
        }

        foreach (var routeBuildConvention in _routeBuilderConventions)
        {
            routeBuildConvention(builder);
        }

        // Each queued transform becomes its own OpenAPI operation transformer, applied in the
        // order it was queued.
        foreach (var transform in _openApiTransforms)
        {
            builder.AddOpenApiOperationTransformer((operation, _, _) =>
            {
                transform(operation);
                return Task.CompletedTask;
            });
        }

        // The overridable hook runs last, so a subclass can add to or change anything set above.
        Configure(builder);
    }

    public virtual void Configure(RouteHandlerBuilder builder) { }

    protected IResult Ok(TRequest request, TResponse response) =>
        Respond(request, statusCode: StatusCodes.Status200OK, response);

    protected IResult Ok(TResponse response) =>
        Respond(statusCode: StatusCodes.Status200OK, response);

    /// <summary>
    /// Encodes the text (UTF-8 unless an encoding is given) and sends it as a file result with the
    /// given content type. A non-null fileName offers it as a named download.
    /// </summary>
    protected IResult Ok(string content, string contentType, string? fileName = null, Encoding? encoding = null)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentException.ThrowIfNullOrWhiteSpace(contentType);

        var textEncoding = encoding ?? Encoding.UTF8;
        var bytes = textEncoding.GetBytes(content);
        return Results.File(bytes, contentType, fileName);
    }

    protected IResult Created(TRequest request, string uri, TResponse response) =>
        RespondWithLocation(request, statusCode: StatusCodes.Status201Created, uri, response);

    protected IResult Created(string uri, TResponse response) =>
        RespondWithLocation(statusCode: StatusCodes.Status201Created, uri, response);

    protected IResult Respond(TRequest request, int statusCode, TResponse response)
        => WriteResponse(request, statusCode, response);

    /// <summary>
    /// Uses the request stored for the current call, so field projection still applies without
    /// passing the request in.
    /// </summary>
    protected IResult Respond(int statusCode, TResponse response)
        => WriteResponse(_currentRequest, statusCode, response);

    protected IResult Respond(int statusCode)
        => StatusCode(statusCode);

    protected IResult Respond(TRequest request, HttpStatusCode statusCode, TResponse response)
        => Respond(request, (int)statusCode, response);

    protected IResult Respond(HttpStatusCode statusCode, TResponse response)
        => Respond((int)statusCode, response);

    protected IResult Respond(HttpStatusCode statusCode)
        => StatusCode(statusCode);

    protected IResult Respond<TValue>(TRequest request, int statusCode, TValue response)
        => WriteResponse(request, statusCode, response);

    protected IResult Respond<TValue>(int statusCode, TValue response)
        => WriteResponse(_currentRequest, statusCode, response);

    /// <summary>
    /// Every JSON response path goes through here: the body is projected first, then written with
    /// the shared options and the given status.
    /// </summary>
    private IResult WriteResponse<TValue>(object? request, int statusCode, TValue response)
    {
        var shaped = ShapeResponse(request, response);
        return Results.Json(shaped, DefaultJsonOptions, statusCode: statusCode);
    }

    protected IResult Respond<TValue>(TRequest request, HttpStatusCode statusCode, TValue response)
        => Respond<TValue>(request, (int)statusCode, response);

    protected IResult Respond<TValue>(HttpStatusCode statusCode, TValue response)
        => Respond<TValue>((int)statusCode, response);

    protected IResult RespondWithLocation(
        TRequest request,
        int statusCode,
        string uri,
        TResponse response)
        => WriteResponseWithLocation(request, statusCode, uri, response);

    protected IResult RespondWithLocation(
        int statusCode,
        string uri,
        TResponse response)
        => WriteResponseWithLocation(_currentRequest, statusCode, uri, response);

    protected IResult RespondWithLocation(
        TRequest request,
        HttpStatusCode statusCode,
        string uri,
        TResponse response)
        => RespondWithLocation(request, (int)statusCode, uri, response);

    protected IResult RespondWithLocation(
        HttpStatusCode statusCode,
        string uri,
        TResponse response)
        => RespondWithLocation((int)statusCode, uri, response);

    protected IResult RespondWithLocation<TValue>(
        TRequest request,
        int statusCode,
        string uri,
        TValue response)
        => WriteResponseWithLocation(request, statusCode, uri, response);

    protected IResult RespondWithLocation<TValue>(
        int statusCode,
        string uri,
        TValue response)
        => WriteResponseWithLocation(_currentRequest, statusCode, uri, response);

    /// <summary>
    /// Same shaping as WriteResponse, but the uri, shaped body, status and options are handed to
    /// LocationJsonResult instead of Results.Json.
    /// </summary>
    private IResult WriteResponseWithLocation<TValue>(
        object? request,
        int statusCode,
        string uri,
        TValue response)
    {
        var shaped = ShapeResponse(request, response);
        return new LocationJsonResult<TValue>(uri, shaped, statusCode, DefaultJsonOptions);
    }

    protected IResult RespondWithLocation<TValue>(
        TRequest request,
        HttpStatusCode statusCode,
        string uri,
        TValue response)
        => RespondWithLocation(request, (int)statusCode, uri, response);

    protected IResult RespondWithLocation<TValue>(
        HttpStatusCode statusCode,
        string uri,
        TValue response)
        => RespondWithLocation((int)statusCode, uri, response);

    protected IResult Ok<TValue>(TRequest request, TValue response) =>
        Respond(request, StatusCodes.Status200OK, response);

    protected IResult Ok<TValue>(TValue response) =>
        Respond(StatusCodes.Status200OK, response);

    protected IResult Created<TValue>(TRequest request, string uri, TValue response) =>
        RespondWithLocation(request, StatusCodes.Status201Created, uri, response);

    protected IResult Created<TValue>(string uri, TValue response) =>
        RespondWithLocation(StatusCodes.Status201Created, uri, response);

    protected IResult StatusCode(int statusCode) =>
        Results.StatusCode(statusCode);

    protected IResult StatusCode(HttpStatusCode statusCode) =>
        Results.StatusCode((int)statusCode);

    protected IResult NoContent() =>
        TypedResults.NoContent();

    protected IResult BadRequest() =>
        Results.BadRequest();

    protected IResult Unauthorized() =>
        Results.Unauthorized();

    /// <summary>
    /// Returns a bare 403 status, rather than asking the authentication scheme to issue a forbid.
    /// </summary>
    protected IResult Forbidden() =>
        Results.StatusCode(StatusCodes.Status403Forbidden);

    protected IResult NotFound() =>
        Results.NotFound();

    protected IResult Conflict() =>
        Results.Conflict();

    protected IResult UnprocessableEntity() =>
        Results.UnprocessableEntity();

    /// <summary>
    /// Maps the named parameters onto TypedResults.Problem's own parameter order (detail, instance,
    /// status, title, type, extensions).
    /// </summary>
    protected IResult Problem(
        int statusCode,
        string title,
        string? detail = null,
        string? type = null,
        string? instance = null,
        IDictionary<string, object?>? extensions = null) =>
        TypedResults.Problem(detail, instance, statusCode, title, type, extensions);

    protected IResult ValidationProblem(
        IDictionary<string, string[]> errors,
        string? detail = null,
        string? instance = null) =>
        TypedResults.ValidationProblem(errors, detail, instance);

    /// <summary>
    /// Returns a problem result instead of throwing. The title is the standard reason phrase, such
    /// as "Not Found" for 404. A code with no known phrase, such as 499, gets "Error".
    /// </summary>
    protected IResult ThrowError(string message, int statusCode)
    {
        var title = ReasonPhrases.GetReasonPhrase(statusCode);
        if (string.IsNullOrWhiteSpace(title))
        {
            title = "Error";
        }

        return Problem(statusCode, title, message);
    }

    protected IResult ThrowError(string message, HttpStatusCode statusCode) =>
        ThrowError(message, (int)statusCode);

    protected IResult BadRequestProblem(string detail, string? type = null, string? instance = null) =>
        Problem(StatusCodes.Status400BadRequest, "Bad Request", detail, type, instance);

    protected IResult UnauthorizedProblem(string detail, string? type = null, string? instance = null) =>
        Problem(StatusCodes.Status401Unauthorized, "Unauthorized", detail, type, instance);

    protected IResult ForbiddenProblem(string detail, string? type = null, string? instance = null) =>
        Problem(StatusCodes.Status403Forbidden, "Forbidden", detail, type, instance);

    protected IResult NotFoundProblem(string detail, string? type = null, string? instance = null) =>
        Problem(StatusCodes.Status404NotFound, "Not Found", detail, type, instance);

    protected IResult ConflictProblem(string detail, string? type = null, string? instance = null) =>
        Problem(StatusCodes.Status409Conflict, "Conflict", detail, type, instance);

    /// <summary>
    /// Each verb method sets both the method and the route, so if Configure calls several, the last
    /// one wins.
    /// </summary>
    protected void Get(string route) => SetVerbAndRoute(HttpMethod.Get, route);

    protected void Post(string route) => SetVerbAndRoute(HttpMethod.Post, route);

    protected void Put(string route) => SetVerbAndRoute(HttpMethod.Put, route);

    protected void Delete(string route) => SetVerbAndRoute(HttpMethod.Delete, route);

    protected void Patch(string route) => SetVerbAndRoute(HttpMethod.Patch, route);

    /// <summary>
    /// Called by the hosting code before MapEndpoint. It only stores values; BuildRoute combines
    /// them with the endpoint's own settings. A blank global prefix is stored as null, so no prefix
    /// segment is added.
    /// </summary>
    void IEndpointRouteDefaultsAware.ApplyEndpointRouteDefaults(FastControllersEndpointDefaults defaults)
    {
        _globalRoutePrefix = string.IsNullOrWhiteSpace(defaults.RoutePrefix)
            ? null
            : NormalizeSegment(defaults.RoutePrefix);
        _globalDefaultVersion = defaults.DefaultVersion;
        _globalPathSegmentGrouping = defaults.PathSegmentGrouping;
        _globalVersionPrefix = defaults.VersionPrefix;
    }

    /// <summary>
    /// An explicit group replaces the global prefix and also turns off path-segment tag grouping in
    /// BuildRoute.
    /// </summary>
    protected void Group(string prefix)
    {
        _groupPrefix = NormalizeSegment(prefix);
        _hasExplicitGroupPrefix = true;
    }

    /// <summary>
    /// Once set, this version wins over the global default version.
    /// </summary>
    protected void Version(int major)
    {
        _version = major;
        _hasExplicitVersion = true;
    }

    protected void AllowAnonymous() => _allowAnonymous = true;

    /// <summary>
    /// Each of these authorization setters replaces its list rather than adding to it. A later
    /// Policy call discards the names from an earlier Policies call, while the named and inline
    /// lists are kept separately.
    /// </summary>
    protected void Roles(params string[] roles) => _roles = roles;

    protected void Policy(string policy) => _policies = [policy];

    protected void Policy(Action<AuthorizationPolicyBuilder> configurePolicy) => _inlinePolicies = [configurePolicy];

    protected void Policies(params string[] policies) => _policies = policies;

    protected void Policies(params Action<AuthorizationPolicyBuilder>[] configurePolicies) => _inlinePolicies = configurePolicies;

    protected void AnyOfPolicies(params string[] policies) => _anyOfPolicies = policies;

    protected void AnyOf(params Action<AuthorizationPolicyBuilder>[] configurePolicies) => _anyOfInlinePolicies = configurePolicies;

    protected void Named(string name) => _name = name;

    protected void Tagged(params string[] tags) => _tags = tags;

    protected void Summary(string summary) => _summary = summary;

    protected void Description(string description) => _description = description;

    /// <summary>
    /// Produces-style calls only queue a convention. The metadata reaches the builder when
    /// MapEndpoint replays the queue.
    /// </summary>
    protected void Produces<TValue>(
        int statusCode = StatusCodes.Status200OK,
        string contentType = "application/json",
        params string[] additionalContentTypes)
    {
        _routeBuilderConventions.Add(builder => builder.Produces<TValue>(statusCode, contentType, additionalContentTypes));
    }

    protected void Produces(
        int statusCode,
        Type responseType,
        string contentType = "application/json",
        params string[] additionalContentTypes)
    {
        _routeBuilderConventions.Add(builder => builder.Produces(statusCode, responseType, contentType, additionalContentTypes));
    }

    protected void ProducesProblem(
        int statusCode,
        string contentType = "application/problem+json",
        params string[] additionalContentTypes)
    {
        _routeBuilderConventions.Add(builder => builder.Produces(statusCode, typeof(ProblemDetails), contentType, additionalContentTypes));
    }

    protected void ProducesValidationProblem(
        int statusCode = StatusCodes.Status400BadRequest,
        string contentType = "application/problem+json",
        params string[] additionalContentTypes)
    {
        _routeBuilderConventions.Add(builder => builder.Produces(statusCode, typeof(HttpValidationProblemDetails), contentType, additionalContentTypes));
    }

    protected void OpenApi(Action<OpenApiOperation> transform)
    {
        _openApiTransforms.Add(transform);
    }

    /// <summary>
    /// The returned operation is discarded, so the function must change the operation it receives.
    /// </summary>
    protected void OpenApi(Func<OpenApiOperation, OpenApiOperation> transform)
    {
        _openApiTransforms.Add(operation => transform(operation));
    }

    /// <summary>
    /// The example is serialized once, here, with the shared JSON options. Each time the
    /// transformer runs, it parses that text into a new JsonNode. Adding another example with the
    /// same name (matched case-insensitively) to the same status and content type replaces the
    /// earlier one.
    /// </summary>
    protected void Example<TValue>(int statusCode, TValue example, string contentType = "application/json", string name = "default")
    {
        var exampleJson = JsonSerializer.Serialize(example, DefaultJsonOptions);

        OpenApi(operation =>
        {
            operation.Responses ??= new OpenApiResponses();

            var statusKey = statusCode.ToString();
            // If no response exists for the status, one is created with a generic description and
            // an empty content map, so the example still has somewhere to go.
            if (!operation.Responses.TryGetValue(statusKey, out var responseValue))
            {
                responseValue = new OpenApiResponse
                {
                    Description = $"{statusCode} response",
                    Content = new Dictionary<string, OpenApiMediaType>()
                };
                operation.Responses[statusKey] = responseValue;
            }

            var content = responseValue.Content;
            // A response that exists but has no content map is left untouched.
            if (content is null)
            {
                return;
            }

            if (!content.TryGetValue(contentType, out var mediaTypeValue))
            {
                mediaTypeValue = new OpenApiMediaType();
                content[contentType] = mediaTypeValue;
            }

            // If the stored entry is another implementation of the media-type interface, its
            // schema, examples, encoding and extensions are copied into a concrete
            // OpenApiMediaType, which then replaces it in the map.
            if (mediaTypeValue is not OpenApiMediaType mediaType)
            {
                mediaType = new OpenApiMediaType
                {
                    Schema = mediaTypeValue.Schema,
                    Example = mediaTypeValue.Example,
                    Examples = mediaTypeValue.Examples,
                    Encoding = mediaTypeValue.Encoding,
                    Extensions = mediaTypeValue.Extensions
                };
            }

            content[contentType] = mediaType;

            mediaType.Examples ??= new Dictionary<string, IOpenApiExample>(StringComparer.OrdinalIgnoreCase);
            mediaType.Examples[name] = new OpenApiExample
            {
                Value = JsonNode.Parse(exampleJson)
            };
        });
    }

    /// <summary>
    /// Projection happens only when the request object implements IHasFields. For any other
    /// request, including null, the response is returned unchanged.
    /// </summary>
    private static TValue ShapeResponse<TValue>(object? request, TValue response)
    {
        if (request is not IHasFields fieldsRequest)
        {
            return response;
        }

        return FieldProjector.Project(response, fieldsRequest.Fields);
    }

    /// <summary>
    /// Runs on the instance resolved for the request. The previous context and request are saved
    /// and restored in finally, so a nested or repeated call on the same instance leaves the
    /// earlier values in place.
    /// </summary>
    internal async Task<IResult> HandleAsync(TRequest request, HttpContext httpContext, CancellationToken ct)
    {
        var previous = _currentHttpContext;
        var previousRequest = _currentRequest;
        _currentHttpContext = httpContext;
        // Collection defaults are applied before the request is stored and validated, so the
        // validator and handler both see the filled values.
        request = ApplyCollectionDefaults(request, httpContext);
        _currentRequest = request;

        try
        {
            // The validator is optional. With no registered service, or an empty or null error
            // result, handling goes straight to the subclass.
            var validator = httpContext.RequestServices?.GetService<IFastControllersRequestValidator>();
            if (validator is not null)
            {
                var validationErrors = await validator.ValidateAsync(request, httpContext, ct);
                if (validationErrors is { Count: > 0 })
                {
                    // Any validation error stops the call with a validation problem response
                    // (status 400 by default). The subclass handler never runs.
                    return ValidationProblem(validationErrors);
                }
            }

            return await HandleAsync(request, ct);
        }
        finally
        {
            _currentHttpContext = previous;
            _currentRequest = previousRequest;
        }
    }

    /// <summary>
    /// Restores initializer defaults for collection properties that binding left null or empty. For
    /// example, a request type may declare Sort = ["name"]. A request with no Sort query key whose
    /// bound Sort ended up null or [] gets ["name"] from a freshly built instance. A Sort key that
    /// is present but blank still counts as supplied, so nothing is filled in.
    /// </summary>
    private static TRequest ApplyCollectionDefaults(TRequest request, HttpContext httpContext)
    {
        if (typeof(TRequest) == typeof(NoRequest) || EnumerableRequestProperties.Length == 0)
        {
            return request;
        }

        TRequest? emptyRequest;
        try
        {
            // A throwaway instance built through the parameterless constructor shows what each
            // property's initializer produces. Failure, such as having no parameterless
            // constructor, leaves the request as bound.
            emptyRequest = (TRequest?)Activator.CreateInstance(typeof(TRequest));
        }
        catch
        {
            // Keep the original request instance if we cannot construct a default request.
            return request;
        }

        // Skips the work if construction gave nothing or returned the very instance being filled.
        if (emptyRequest is null || ReferenceEquals(emptyRequest, request))
        {
            return request;
        }

        foreach (var property in EnumerableRequestProperties)
        {
            // Only default when caller did not explicitly supply this value.
            if (HasQueryValue(httpContext.Request.Query, property))
            {
                continue;
            }

            var currentValue = property.GetValue(request);
            if (!IsNullOrEmptyEnumerable(currentValue))
            {
                continue;
            }

            var defaultValue = property.GetValue(emptyRequest);
            if (IsNullOrEmptyEnumerable(defaultValue))
            {
                continue;
            }

            // The default collection object is moved onto the request. A new donor instance is
            // built on each call, so requests never share it.
            property.SetValue(request, defaultValue);
        }

        return request;
    }

    private static bool IsEnumerableType(Type type) =>
        type != typeof(string) && typeof(IEnumerable).IsAssignableFrom(type);

    /// <summary>
    /// Counts null as empty and a string as non-empty. Arrays and ICollection are checked by count.
    /// Any other sequence is started to see whether it yields an element, which uses up that first
    /// element of a one-shot sequence.
    /// </summary>
    private static bool IsNullOrEmptyEnumerable(object? value)
    {
        if (value is null)
        {
            return true;
        }

        if (value is string)
        {
            return false; // string is IEnumerable but represents a single scalar-like value here.
        }

        if (value is Array arr)
        {
            return arr.Length == 0;
        }

        if (value is ICollection collection)
        {
            return collection.Count == 0;
        }

        if (value is IEnumerable enumerable)
        {
            var enumerator = enumerable.GetEnumerator();
            using (enumerator as IDisposable)
            {
                return !enumerator.MoveNext();
            }
        }

        return false;
    }

    /// <summary>
    /// Returns true when any query key equals the property name or its FromQuery name, equals that
    /// name plus "[]", or starts with that name plus "[". Comparison ignores case, so "sort",
    /// "Sort[]" and "sort[0]" all count for Sort.
    /// </summary>
    private static bool HasQueryValue(IQueryCollection query, PropertyInfo property)
    {
        if (query.Count == 0)
        {
            return false;
        }

        var candidateNames = new List<string> { property.Name };
        var fromQuery = property.GetCustomAttribute<FromQueryAttribute>();
        if (!string.IsNullOrWhiteSpace(fromQuery?.Name))
        {
            candidateNames.Add(fromQuery.Name!);
        }

        foreach (var key in query.Keys)
        {
            foreach (var candidate in candidateNames)
            {
                if (key.Equals(candidate, StringComparison.OrdinalIgnoreCase)
                    || key.Equals(candidate + "[]", StringComparison.OrdinalIgnoreCase)
                    || key.StartsWith(candidate + "[", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Binding runs on the instance that did the mapping, which holds the configured verb. Handling
    /// runs on the instance resolved for the request. The branches differ only in the mapping call,
    /// and PATCH uses MapMethods.
    /// </summary>
    private RouteHandlerBuilder MapWithRequest(IEndpointRouteBuilder app, string route)
    {
        return _httpMethod.Method switch
        {
            "GET" => app.MapGet(route, async (HttpContext httpContext, CancellationToken ct) =>
            {
                var endpoint = ResolveEndpoint(httpContext);
                var request = await BindRequestAsync(httpContext, ct);
                return await endpoint.HandleAsync(request, httpContext, ct);
            }),
            "POST" => app.MapPost(route, async (HttpContext httpContext, CancellationToken ct) =>
            {
                var endpoint = ResolveEndpoint(httpContext);
                var request = await BindRequestAsync(httpContext, ct);
                return await endpoint.HandleAsync(request, httpContext, ct);
            }),
            "PUT" => app.MapPut(route, async (HttpContext httpContext, CancellationToken ct) =>
            {
                var endpoint = ResolveEndpoint(httpContext);
                var request = await BindRequestAsync(httpContext, ct);
                return await endpoint.HandleAsync(request, httpContext, ct);
            }),
            "DELETE" => app.MapDelete(route, async (HttpContext httpContext, CancellationToken ct) =>
            {
                var endpoint = ResolveEndpoint(httpContext);
                var request = await BindRequestAsync(httpContext, ct);
                return await endpoint.HandleAsync(request, httpContext, ct);
            }),
            "PATCH" => app.MapMethods(route, ["PATCH"], async (HttpContext httpContext, CancellationToken ct) =>
            {
                var endpoint = ResolveEndpoint(httpContext);
                var request = await BindRequestAsync(httpContext, ct);
                return await endpoint.HandleAsync(request, httpContext, ct);
            }),
            _ => throw new InvalidOperationException($"Unsupported method: {_httpMethod}")
        };
    }

    private async Task<TRequest> BindRequestAsync(HttpContext httpContext, CancellationToken ct)
    {
        var isBodyMethod = IsBodyMethod(_httpMethod);

        // A body verb with no route, query or header attributes on the request type binds only
        // from the JSON body.
        if (isBodyMethod && !HasExplicitNonBodyBindings)
        {
            return await CreateRequestFromBodyAsync(httpContext, ct);
        }

        // When both are needed, the body (or a default instance for GET and DELETE) forms the
        // base, and attributed properties are then overlaid from their sources. For example, a PUT
        // to /items/7 with [FromRoute] Id reads the body, then sets Id to 7 from the route.
        var hydratedRequest = isBodyMethod
            ? await CreateRequestFromBodyAsync(httpContext, ct)
            : CreateRequestWithDefaults();

        foreach (var property in RequestBindingProperties)
        {
            if (property.Source == PropertyBindingSource.Body)
            {
                continue;
            }

            // On body verbs, properties with no attribute are assumed to have come from the JSON
            // body, so route and query are not read for them.
            if (isBodyMethod && property.Source == PropertyBindingSource.Implicit)
            {
                continue;
            }

            // A property whose source has no usable value keeps whatever the base instance held.
            if (!TryReadPropertyFromSources(httpContext, property, out var values))
            {
                continue;
            }

            var converted = ConvertValues(values, property.Property.PropertyType);
            property.Property.SetValue(hydratedRequest, converted);
        }

        return hydratedRequest;
    }

    /// <summary>
    /// Only POST, PUT and PATCH are treated as having a body. GET and DELETE never read one.
    /// </summary>
    private static bool IsBodyMethod(HttpMethod method) =>
        method == HttpMethod.Post || method == HttpMethod.Put || method.Method == "PATCH";

    private TRequest CreateRequestWithDefaults() => RequestFactory();

    private async Task<TRequest> CreateRequestFromBodyAsync(HttpContext httpContext, CancellationToken ct)
    {
        // A missing or non-JSON content type gives a default instance, and the body is ignored.
        // "application/json; charset=utf-8" passes the prefix check, but
        // "application/problem+json" does not.
        if (string.IsNullOrWhiteSpace(httpContext.Request.ContentType)
            || !httpContext.Request.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
        {
            return CreateRequestWithDefaults();
        }

        try
        {
            var body = await httpContext.Request.ReadFromJsonAsync<TRequest>(DefaultJsonOptions, ct);
            // A JSON body of literal null also falls back to a default instance, so a handler
            // never receives a null request.
            return body ?? CreateRequestWithDefaults();
        }
        catch (JsonException ex)
        {
            // Malformed JSON becomes a 400 BadHttpRequestException that includes the serializer's
            // message.
            throw new BadHttpRequestException("Invalid JSON request body. " + ex.Message, StatusCodes.Status400BadRequest);
        }
    }

    /// <summary>
    /// Each read returns true only with at least one non-blank value. On GET and DELETE, a property
    /// with no attribute tries route values first and then the query string.
    /// </summary>
    private bool TryReadPropertyFromSources(HttpContext httpContext, PropertyBindingMetadata property, out string[] values)
    {
        values = [];

        if (property.Source == PropertyBindingSource.Route)
        {
            return TryReadRouteValues(httpContext, property.Names, out values);
        }

        if (property.Source == PropertyBindingSource.Header)
        {
            return TryReadHeaderValues(httpContext, property.Names, out values);
        }

        if (property.Source == PropertyBindingSource.Query)
        {
            return TryReadQueryValues(httpContext, property.Names, out values);
        }

        if (property.Source == PropertyBindingSource.Implicit && !IsBodyMethod(_httpMethod))
        {
            return TryReadRouteValues(httpContext, property.Names, out values)
                   || TryReadQueryValues(httpContext, property.Names, out values);
        }

        return false;
    }

    /// <summary>
    /// Returns the first candidate name whose route value is non-null and non-blank, as a
    /// single-element array.
    /// </summary>
    private static bool TryReadRouteValues(HttpContext httpContext, string[] names, out string[] values)
    {
        values = [];
        foreach (var name in names)
        {
            if (httpContext.Request.RouteValues.TryGetValue(name, out var raw) && raw is not null)
            {
                var value = Convert.ToString(raw, CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    values = [value];
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// A header may carry several values. All non-blank ones are returned, trimmed, for collection
    /// properties.
    /// </summary>
    private static bool TryReadHeaderValues(HttpContext httpContext, string[] names, out string[] values)
    {
        values = [];
        foreach (var name in names)
        {
            if (httpContext.Request.Headers.TryGetValue(name, out var headerValues))
            {
                values = NormalizeValues(headerValues);
                if (values.Length > 0)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Checks three query forms in order. First the exact name, such as ids=1. Then name[], such as
    /// ids[]=1. Then any key that starts with the name plus "[", such as ids[0]=1. In the last
    /// form, only the values of the first such key in enumeration order are returned.
    /// </summary>
    private static bool TryReadQueryValues(HttpContext httpContext, string[] names, out string[] values)
    {
        values = [];
        var query = httpContext.Request.Query;
        foreach (var name in names)
        {
            if (query.TryGetValue(name, out var queryValues))
            {
                values = NormalizeValues(queryValues);
                if (values.Length > 0)
                {
                    return true;
                }
            }

            if (query.TryGetValue(name + "[]", out queryValues))
            {
                values = NormalizeValues(queryValues);
                if (values.Length > 0)
                {
                    return true;
                }
            }
        }

        foreach (var key in query.Keys)
        {
            if (!names.Any(n => key.StartsWith(n + "[", StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            if (query.TryGetValue(key, out var nestedQueryValue))
            {
                values = NormalizeValues(nestedQueryValue);
                if (values.Length > 0)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Drops null or whitespace entries and trims the rest. For example, [" a ", "", "b"] becomes
    /// ["a", "b"]. An empty result makes the callers treat the source as absent.
    /// </summary>
    private static string[] NormalizeValues(StringValues values)
    {
        if (values.Count == 0)
        {
            return [];
        }

        var result = new List<string>(values.Count);
        foreach (var item in values)
        {
            if (!string.IsNullOrWhiteSpace(item))
            {
                result.Add(item.Trim());
            }
        }

        return result.ToArray();
    }

    /// <summary>
    /// Collection targets get every value after CSV expansion, while scalar targets use only the
    /// first value. For example, ["1,2", "3"] bound to int[] gives [1, 2, 3]; bound to int it gives
    /// a conversion of "1,2".
    /// </summary>
    private static object? ConvertValues(string[] values, Type targetType)
    {
        if (TryGetEnumerableElementType(targetType, out var elementType))
        {
            return ConvertCollection(ExpandCsvValues(values), targetType, elementType);
        }

        var value = values.FirstOrDefault();
        if (value is null)
        {
            return null;
        }

        return ConvertStringValue(value, targetType);
    }

    /// <summary>
    /// Splits comma-separated entries and trims the parts, dropping empty ones, so "a, ,b" becomes
    /// ["a", "b"]. Entries without a comma pass through as they are.
    /// </summary>
    private static string[] ExpandCsvValues(string[] values)
    {
        if (values.Length == 0)
        {
            return values;
        }

        var expanded = new List<string>(values.Length);
        foreach (var raw in values)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            if (!raw.Contains(','))
            {
                expanded.Add(raw);
                continue;
            }

            foreach (var part in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!string.IsNullOrWhiteSpace(part))
                {
                    expanded.Add(part);
                }
            }
        }

        return expanded.ToArray();
    }

    /// <summary>
    /// Values are first converted into a List&lt;T&gt; of the element type. Arrays get a copy.
    /// Targets that a List&lt;T&gt; can fill, such as IEnumerable&lt;T&gt;, IList&lt;T&gt; or
    /// List&lt;T&gt; itself, and any interface, get the list directly. Other concrete types are
    /// constructed and filled through non-generic IList when they support it.
    /// </summary>
    private static object ConvertCollection(string[] values, Type collectionType, Type elementType)
    {
        var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType))!;
        foreach (var value in values)
        {
            list.Add(ConvertStringValue(value, elementType));
        }

        if (collectionType.IsArray)
        {
            var arr = Array.CreateInstance(elementType, list.Count);
            list.CopyTo(arr, 0);
            return arr;
        }

        if (collectionType.IsAssignableFrom(list.GetType()))
        {
            return list;
        }

        if (collectionType.IsInterface)
        {
            return list;
        }

        var instance = Activator.CreateInstance(collectionType)!;
        if (instance is IList ilist)
        {
            foreach (var item in list)
            {
                ilist.Add(item);
            }

            return instance;
        }

        return list;
    }

    /// <summary>
    /// Finds T from IEnumerable&lt;T&gt; among the type's interfaces or the type itself. The type
    /// itself is included because an interface type such as IEnumerable&lt;int&gt; does not list
    /// itself among its own interfaces. Strings are excluded so they bind as scalars. Arrays use
    /// their element type.
    /// </summary>
    private static bool TryGetEnumerableElementType(Type type, out Type elementType)
    {
        elementType = null!;

        if (type == typeof(string))
        {
            return false;
        }

        if (type.IsArray)
        {
            elementType = type.GetElementType()!;
            return elementType is not null;
        }

        var enumerable = type.GetInterfaces().Concat([type]).FirstOrDefault(i =>
            i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));

        if (enumerable is null)
        {
            return false;
        }

        elementType = enumerable.GetGenericArguments()[0];
        return true;
    }

    /// <summary>
    /// Nullable&lt;T&gt; is unwrapped before conversion, so int? converts like int. Enums parse
    /// ignoring case and also accept numeric strings. Other types use their TypeConverter with the
    /// invariant culture, then Convert.ChangeType. Conversion errors are not caught here and
    /// propagate out of binding.
    /// </summary>
    private static object? ConvertStringValue(string value, Type targetType)
    {
        var nonNull = Nullable.GetUnderlyingType(targetType) ?? targetType;

        if (nonNull == typeof(string))
        {
            return value;
        }

        if (nonNull.IsEnum)
        {
            return Enum.Parse(nonNull, value, ignoreCase: true);
        }

        var converter = TypeDescriptor.GetConverter(nonNull);
        if (converter.CanConvertFrom(typeof(string)))
        {
            return converter.ConvertFromInvariantString(value);
        }

        return Convert.ChangeType(value, nonNull, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Considers only public, writable, non-indexer instance properties. When several attributes
    /// are present, the first match wins in the order route, header, query, body. A property with
    /// none is Implicit. An attribute with a blank Name falls back to the property name.
    /// </summary>
    private static PropertyBindingMetadata[] BuildRequestBindingProperties()
    {
        return typeof(TRequest).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.CanWrite && property.GetIndexParameters().Length == 0)
            .Select(property =>
            {
                var routeAttr = property.GetCustomAttribute<FromRouteAttribute>();
                var headerAttr = property.GetCustomAttribute<FromHeaderAttribute>();
                var queryAttr = property.GetCustomAttribute<FromQueryAttribute>();
                var bodyAttr = property.GetCustomAttribute<FromBodyAttribute>();

                if (routeAttr is not null)
                {
                    return new PropertyBindingMetadata(property, PropertyBindingSource.Route, GetCandidateNames(property.Name, routeAttr.Name));
                }

                if (headerAttr is not null)
                {
                    return new PropertyBindingMetadata(property, PropertyBindingSource.Header, GetCandidateNames(property.Name, headerAttr.Name));
                }

                if (queryAttr is not null)
                {
                    return new PropertyBindingMetadata(property, PropertyBindingSource.Query, GetCandidateNames(property.Name, queryAttr.Name));
                }

                if (bodyAttr is not null)
                {
                    return new PropertyBindingMetadata(property, PropertyBindingSource.Body, [property.Name]);
                }

                return new PropertyBindingMetadata(property, PropertyBindingSource.Implicit, [property.Name]);
            })
            .ToArray();
    }

    private static string[] GetCandidateNames(string propertyName, string? explicitName)
    {
        if (!string.IsNullOrWhiteSpace(explicitName))
        {
            return [explicitName];
        }

        return [propertyName];
    }

    /// <summary>
    /// Built once per closed generic type. A parameterless constructor is compiled into a delegate.
    /// Otherwise the constructor with the fewest parameters whose parameters all have defaults is
    /// used; for example, a record Page(int Number = 1, int Size = 20) becomes new Page(1, 20).
    /// Failing both, each call deserializes "{}" and throws if that yields null.
    /// </summary>
    private static Func<TRequest> CreateRequestFactory()
    {
        if (typeof(TRequest) == typeof(NoRequest))
        {
            return () => (TRequest)(object)NoRequest.Instance;
        }

        var requestType = typeof(TRequest);
        var parameterless = requestType.GetConstructor(Type.EmptyTypes);
        if (parameterless is not null)
        {
            return Expression.Lambda<Func<TRequest>>(Expression.New(parameterless)).Compile();
        }

        var shortestConstructor = requestType.GetConstructors(BindingFlags.Public | BindingFlags.Instance)
            .OrderBy(constructor => constructor.GetParameters().Length)
            .FirstOrDefault(constructor => constructor.GetParameters().All(parameter => parameter.HasDefaultValue));

        if (shortestConstructor is not null)
        {
            var defaultArguments = shortestConstructor.GetParameters()
                .Select(parameter => Expression.Constant(parameter.DefaultValue, parameter.ParameterType))
                .ToArray();
            return Expression.Lambda<Func<TRequest>>(Expression.New(shortestConstructor, defaultArguments)).Compile();
        }

        return () =>
        {
            var emptyInstance = JsonSerializer.Deserialize<TRequest>("{}", DefaultJsonOptions);
            if (emptyInstance is null)
            {
                throw new InvalidOperationException($"Unable to construct request type '{typeof(TRequest).Name}'.");
            }

            return emptyInstance;
        };
    }

    /// <summary>
    /// Request-less endpoints skip binding, collection defaults have nothing to fill, and the
    /// shared NoRequest instance is passed through the same validation and handling path.
    /// </summary>
    private RouteHandlerBuilder MapWithoutRequest(IEndpointRouteBuilder app, string route)
    {
        return _httpMethod.Method switch
        {
            "GET" => app.MapGet(route, (HttpContext httpContext, CancellationToken ct) =>
                ResolveEndpoint(httpContext).HandleNoRequestAsync(httpContext, ct)),
            "POST" => app.MapPost(route, (HttpContext httpContext, CancellationToken ct) =>
                ResolveEndpoint(httpContext).HandleNoRequestAsync(httpContext, ct)),
            "PUT" => app.MapPut(route, (HttpContext httpContext, CancellationToken ct) =>
                ResolveEndpoint(httpContext).HandleNoRequestAsync(httpContext, ct)),
            "DELETE" => app.MapDelete(route, (HttpContext httpContext, CancellationToken ct) =>
                ResolveEndpoint(httpContext).HandleNoRequestAsync(httpContext, ct)),
            "PATCH" => app.MapMethods(route, ["PATCH"], (HttpContext httpContext, CancellationToken ct) =>
                ResolveEndpoint(httpContext).HandleNoRequestAsync(httpContext, ct)),
            _ => throw new InvalidOperationException($"Unsupported method: {_httpMethod}")
        };
    }

    /// <summary>
    /// The concrete subclass must be registered in the container; GetRequiredService throws when it
    /// is missing.
    /// </summary>
    private FastController<TRequest, TResponse> ResolveEndpoint(HttpContext httpContext)
    {
        return (FastController<TRequest, TResponse>)httpContext.RequestServices.GetRequiredService(_endpointType);
    }

    private Task<IResult> HandleNoRequestAsync(HttpContext httpContext, CancellationToken ct)
    {
        return HandleAsync((TRequest)(object)NoRequest.Instance, httpContext, ct);
    }

    private static bool IsNoRequestEndpoint() => typeof(TRequest) == typeof(NoRequest);

    /// <summary>
    /// Each RequireAuthorization call adds its own authorization data, and all of them must pass
    /// together. Named policies, each inline policy and the role rule are therefore combined as
    /// AND. Within the role rule, the comma-joined roles follow AuthorizeAttribute's rule that any
    /// one listed role is enough.
    /// </summary>
    private void ApplyAuthorization(RouteHandlerBuilder builder)
    {
        bool hasRule = false;

        if (_policies.Length > 0)
        {
            builder.RequireAuthorization(_policies);
            hasRule = true;
        }

        if (_inlinePolicies.Length > 0)
        {
            foreach (var configure in _inlinePolicies)
            {
                builder.RequireAuthorization(configure);
            }

            hasRule = true;
        }

        if (_roles.Length > 0)
        {
            builder.RequireAuthorization(new AuthorizeAttribute { Roles = string.Join(",", _roles) });
            hasRule = true;
        }

        if (_anyOfPolicies.Length > 0 || _anyOfInlinePolicies.Length > 0)
        {
            // Inline any-of policies are run once, at mapping time, against throwaway builders.
            // Only their collected requirements are kept and bundled with the named any-of
            // policies into one combined requirement.
            var anyOfRequirementSets = _anyOfInlinePolicies
                .Select(configure =>
                {
                    var policyBuilder = new AuthorizationPolicyBuilder();
                    configure(policyBuilder);
                    return (IReadOnlyList<IAuthorizationRequirement>)policyBuilder.Requirements.ToArray();
                })
                .ToArray();

            builder.RequireAuthorization(policy =>
            {
                policy.Requirements.Add(new AnyOfAuthorizationRequirement(_anyOfPolicies, anyOfRequirementSets));
            });
            hasRule = true;
        }

        if (!hasRule)
        {
            // Authenticated-by-default for protected endpoints.
            builder.RequireAuthorization();
        }
    }

    private void SetVerbAndRoute(HttpMethod method, string route)
    {
        _httpMethod = method;
        _route = route;
    }

    /// <summary>
    /// Joins the prefix, version and the endpoint's own route, dropping blank segments and
    /// collapsing double slashes. For example, global prefix "/api", default version 1, prefix "v",
    /// route "/orders/{id}" and grouping 0 give "/api/v1/orders/{id}" with tag "orders". Grouping
    /// indexes only the endpoint's own route segments, and an index past their end yields no tag.
    /// </summary>
    private string BuildRoute()
    {
        var segments = new List<string>();
        var normalizedRoute = _route.Trim('/');

        _extractedSegmentGroup = null;
        if (!_hasExplicitGroupPrefix
            && _globalPathSegmentGrouping is int pathSegmentGrouping
            && pathSegmentGrouping >= 0)
        {
            var routeSegments = normalizedRoute.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (routeSegments.Length > pathSegmentGrouping)
            {
                _extractedSegmentGroup = routeSegments[pathSegmentGrouping];
            }
        }

        // An explicit Group replaces the global prefix completely, even when the group is blank.
        var resolvedGroupPrefix = _hasExplicitGroupPrefix ? _groupPrefix : _globalRoutePrefix;
        if (!string.IsNullOrWhiteSpace(resolvedGroupPrefix))
        {
            segments.Add(resolvedGroupPrefix.Trim('/'));
        }

        var resolvedVersion = _hasExplicitVersion ? _version : _globalDefaultVersion;
        if (resolvedVersion.HasValue)
        {
            segments.Add($"{_globalVersionPrefix}{resolvedVersion.Value}");
        }

        segments.Add(normalizedRoute);

        var built = "/" + string.Join('/', segments.Where(segment => !string.IsNullOrWhiteSpace(segment)));
        // An empty own route, such as "/", still works: the blank segment is dropped and the
        // result is just the prefix and version, or "/".
        return built.Replace("//", "/");
    }

    /// <summary>
    /// Gives a leading slash and removes outer slashes, so "api/" becomes "/api". BuildRoute trims
    /// it again before joining.
    /// </summary>
    private static string NormalizeSegment(string segment) => "/" + segment.Trim('/');

    /// <summary>
    /// Static initializers run in text order, and the two fields below read this array. It must
    /// stay declared above them, or they would see null when the type initializes.
    /// </summary>
    private static readonly PropertyBindingMetadata[] RequestBindingProperties = BuildRequestBindingProperties();

    private static readonly PropertyInfo[] EnumerableRequestProperties = RequestBindingProperties
        .Where(x => IsEnumerableType(x.Property.PropertyType))
        .Select(x => x.Property)
        .ToArray();

    /// <summary>
    /// True when any property names an explicit route, query or header source. This decides whether
    /// body verbs need the overlay pass in BindRequestAsync.
    /// </summary>
    private static readonly bool HasExplicitNonBodyBindings = RequestBindingProperties
        .Any(x => x.Source is PropertyBindingSource.Route or PropertyBindingSource.Query or PropertyBindingSource.Header);

    private static readonly Func<TRequest> RequestFactory = CreateRequestFactory();

    /// <summary>
    /// Implicit marks a property with no binding attribute. It binds from the JSON body on POST,
    /// PUT and PATCH, and from route then query on other verbs.
    /// </summary>
    private enum PropertyBindingSource
    {
        Implicit,
        Route,
        Query,
        Header,
        Body
    }

    /// <summary>
    /// Names holds the lookup keys: the attribute's explicit name when given, otherwise the
    /// property name.
    /// </summary>
    private sealed record PropertyBindingMetadata(
        PropertyInfo Property,
        PropertyBindingSource Source,
        string[] Names);
}
