/*
 * Checks two things. First, the generated OpenAPI document carries each endpoint's Configure
 * metadata. Second, the testing helpers work: ExecuteAsync runs an endpoint with no server,
 * ExecuteResultAsync writes its result into a context, and route-definition checks pass on
 * matching configuration and throw otherwise.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using SELVILOR.FastControllers.Extensions;
using SELVILOR.FastControllers.Testing;

namespace SELVILOR.FastControllers.Tests;

public class OpenApiAndTestingTests
{
    [Fact]
    public async Task OpenApi_document_shows_summary_description_tags_produces_and_example()
    {
        // Builds an app without authentication, so the document and endpoints are reached with no
        // credentials.
        var (_, client) = await TestApp.StartAsync(services =>
        {
            services.AddFastControllers(options => options.Scan(typeof(TestApp).Assembly));
            services.AddAuthorization();
            services.AddOpenApi();
        }, options => options.UseAuthentication = false, configureApp: app => app.MapOpenApi());

        var paths = (await client.GetFromJsonAsync<JsonElement>("/openapi/v1.json")).GetProperty("paths");

        var getItem = paths.GetProperty("/items/{id}").GetProperty("get");
        Assert.Equal("One item", getItem.GetProperty("summary").GetString());
        Assert.Equal("Reads one item by id.", getItem.GetProperty("description").GetString());
        Assert.Equal("GetItem", getItem.GetProperty("operationId").GetString());
        var ok = getItem.GetProperty("responses").GetProperty("200").GetProperty("content").GetProperty("application/json");
        // The configured example appears under the "default" key of the 200 JSON content.
        Assert.Equal("lamp", ok.GetProperty("examples").GetProperty("default").GetProperty("value").GetProperty("name").GetString());
        // ProducesProblem documents the 404 as application/problem+json.
        Assert.True(getItem.GetProperty("responses").GetProperty("404").GetProperty("content").TryGetProperty("application/problem+json", out _));
        Assert.Equal("catalog", paths.GetProperty("/items").GetProperty("post").GetProperty("tags")[0].GetString());
    }

    [Fact]
    public async Task ExecuteAsync_runs_an_endpoint_and_ExecuteResultAsync_writes_its_result()
    {
        // Runs the handler directly with a ready request, with no routing or binding.
        var result = await new CreateItem().ExecuteAsync(new CreateItemRequest { Name = "desk" });
        var context = await result.ExecuteResultAsync();

        Assert.Equal(StatusCodes.Status201Created, context.Response.StatusCode);
        Assert.Equal("/items/9", context.Response.Headers.Location.ToString());
        // Detail is null and so is left out of the JSON.
        Assert.Equal("{\"id\":9,\"name\":\"desk\"}", await new StreamReader(context.Response.Body).ReadToEndAsync());
    }

    [Fact]
    public async Task ExecuteAsync_without_a_request_gives_the_endpoint_the_supplied_context()
    {
        var httpContext = new DefaultHttpContext();
        // The route value is a string, and Route<int> parses it, so 5 doubles to 10.
        httpContext.Request.RouteValues["n"] = "5";

        var context = await (await new Twice().ExecuteAsync(httpContext)).ExecuteResultAsync();

        Assert.Equal("10", await new StreamReader(context.Response.Body).ReadToEndAsync());
    }

    [Fact]
    public void Route_definitions_pass_matching_checks_and_fail_others()
    {
        // The lowercase verb and the trailing slash both pass, so neither check is exact text.
        new GetItem().AssertConfigured(definition => definition
            .ShouldUseVerb("get")
            .ShouldUseRoute("items/{id}/")
            .ShouldUseName("GetItem")
            .ShouldAllowAnonymous()
            .ShouldHaveSummary("One item")
            .ShouldHaveDescription("Reads one item by id.")
            .ShouldProduce<Item>(200)
            .ShouldProduceProblem(404));
        new GroupedPing().GetRouteDefinition().ShouldUseGroup("internal").ShouldUseVersion(3);
        new AdminsOnly().GetRouteDefinition().ShouldRequireAuthorization().ShouldRequireRole("root");
        new AdminPolicy().GetRouteDefinition().ShouldRequirePolicy("admin-policy");
        // The policies may be listed in any order.
        new EitherPolicy().GetRouteDefinition().ShouldRequireAnyOfPolicies("ops-policy", "admin-policy");
        new EitherInline().GetRouteDefinition().ShouldRequireAnyOfAlternatives(2);
        new CreateItem().GetRouteDefinition().ShouldHaveTag("catalog");

        Assert.Throws<InvalidOperationException>(() => new GetItem().AssertConfigured(definition => definition.ShouldUseVerb("POST")));
        Assert.Throws<InvalidOperationException>(() => new GetItem().GetRouteDefinition().ShouldRequireAuthorization());
        Assert.Throws<InvalidOperationException>(() => new GetItem().GetRouteDefinition().ShouldProduceValidationProblem());
        // Names that differ only in case count as duplicates and are rejected.
        Assert.Throws<ArgumentException>(() => new EitherPolicy().GetRouteDefinition().ShouldRequireAnyOfPolicies("ops-policy", "OPS-policy"));

        // Each call builds an app; one left undisposed keeps its file watchers, which run out after about 128 calls.
        for (var i = 0; i < 200; i++)
        {
            new GetItem().GetRouteDefinition();
        }
    }
}
