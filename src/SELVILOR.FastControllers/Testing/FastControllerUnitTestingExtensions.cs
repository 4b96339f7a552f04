using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using SELVILOR.FastControllers.Abstractions;

namespace SELVILOR.FastControllers.Testing;

/// <summary>
/// Helpers for invoking <see cref="FastController{TRequest,TResponse}"/>
/// routes directly from unit tests.
/// </summary>
public static class FastControllerUnitTestingExtensions
{
    /// <summary>
    /// Executes a <see cref="FastController{TRequest,TResponse}"/> directly.
    /// </summary>
    /// <typeparam name="TRequest">
    /// Request contract type.
    /// </typeparam>
    /// <typeparam name="TResponse">
    /// Response contract type.
    /// </typeparam>
    /// <param name="endpoint">
    /// Endpoint under test instance.
    /// </param>
    /// <param name="request">
    /// Request payload.
    /// </param>
    /// <param name="ct">
    /// Cancellation token for the async operation.
    /// </param>
    /// <returns>
    /// The <see cref="IResult"/> returned by the endpoint.
    /// </returns>
    public static Task<IResult> ExecuteAsync<TRequest, TResponse>(
        this FastController<TRequest, TResponse> endpoint,
        TRequest request,
        CancellationToken ct = default)
    {
        // With a null context, the overload below supplies a fresh DefaultHttpContext, so the
        // endpoint never receives null.
        return endpoint.ExecuteAsync(request, httpContext: null, ct);
    }

    /// <summary>
    /// Executes a <see cref="FastController{TRequest,TResponse}"/> directly with an HTTP context.
    /// </summary>
    /// <typeparam name="TRequest">
    /// Request contract type.
    /// </typeparam>
    /// <typeparam name="TResponse">
    /// Response contract type.
    /// </typeparam>
    /// <param name="endpoint">
    /// Endpoint under test instance.
    /// </param>
    /// <param name="request">
    /// Request payload.
    /// </param>
    /// <param name="httpContext">
    /// HTTP context supplied to the endpoint.
    /// </param>
    /// <param name="ct">
    /// Cancellation token for the async operation.
    /// </param>
    /// <returns>
    /// The <see cref="IResult"/> returned by the endpoint.
    /// </returns>
    public static Task<IResult> ExecuteAsync<TRequest, TResponse>(
        this FastController<TRequest, TResponse> endpoint,
        TRequest request,
        HttpContext? httpContext,
        CancellationToken ct = default)
    {
        // A fresh context has no user, no services and an empty request, so endpoints that need
        // these must be given a prepared context.
        var context = httpContext ?? new DefaultHttpContext();
        return endpoint.HandleAsync(request, context, ct);
    }

    /// <summary>
    /// Executes a <see cref="FastControllerWithoutRequest{TResponse}"/> directly.
    /// </summary>
    /// <typeparam name="TResponse">
    /// Response contract type.
    /// </typeparam>
    /// <param name="endpoint">
    /// Endpoint under test instance.
    /// </param>
    /// <param name="ct">
    /// Cancellation token for the async operation.
    /// </param>
    /// <returns>
    /// The <see cref="IResult"/> returned by the endpoint.
    /// </returns>
    public static Task<IResult> ExecuteAsync<TResponse>(
        this FastControllerWithoutRequest<TResponse> endpoint,
        CancellationToken ct = default)
    {
        return endpoint.ExecuteAsync(httpContext: null, ct);
    }

    /// <summary>
    /// Executes a <see cref="FastControllerWithoutRequest{TResponse}"/> directly with an HTTP context.
    /// </summary>
    /// <typeparam name="TResponse">
    /// Response contract type.
    /// </typeparam>
    /// <param name="endpoint">
    /// Endpoint under test instance.
    /// </param>
    /// <param name="httpContext">
    /// HTTP context supplied to the endpoint.
    /// </param>
    /// <param name="ct">
    /// Cancellation token for the async operation.
    /// </param>
    /// <returns>
    /// The <see cref="IResult"/> returned by the endpoint.
    /// </returns>
    public static Task<IResult> ExecuteAsync<TResponse>(
        this FastControllerWithoutRequest<TResponse> endpoint,
        HttpContext? httpContext,
        CancellationToken ct = default)
    {
        var context = httpContext ?? new DefaultHttpContext();
        // Endpoints without a request still go through the shared handler, with the NoRequest
        // singleton taking the place of a payload.
        return endpoint.HandleAsync(NoRequest.Instance, context, ct);
    }

    /// <summary>
    /// Applies <see cref="IResult"/> execution to a test response and returns the mutated context.
    /// </summary>
    /// <param name="result">
    /// Result to execute.
    /// </param>
    /// <param name="httpContext">
    /// Optional existing HTTP context to reuse across execution and assertions.
    /// When <see langword="null"/>, a <see cref="DefaultHttpContext"/> is created.
    /// </param>
    /// <returns>
    /// The executed HTTP context.
    /// </returns>
    public static async Task<HttpContext> ExecuteResultAsync(
        this IResult result,
        HttpContext? httpContext = null)
    {
        var context = httpContext ?? new DefaultHttpContext();
        // Result execution resolves logging and JSON options from RequestServices, so a bare
        // context gets a minimal provider instead of failing the lookup.
        if (context.RequestServices is null)
        {
            var services = new ServiceCollection();
            services.AddLogging();
            // This registers the default HTTP JSON options so JSON results serialize the same way
            // as the framework defaults.
            services.ConfigureHttpJsonOptions(_ => { });
            context.RequestServices = services.BuildServiceProvider();
        }

        // DefaultHttpContext starts with Stream.Null, which drops writes; swapping in a
        // MemoryStream keeps the output for assertions. A body the caller set is left as it is.
        if (ReferenceEquals(context.Response.Body, Stream.Null))
        {
            context.Response.Body = new MemoryStream();
        }

        await result.ExecuteAsync(context);
        // The stream is rewound so the caller can read the body from the start without seeking
        // first.
        context.Response.Body.Position = 0;
        return context;
    }
}
