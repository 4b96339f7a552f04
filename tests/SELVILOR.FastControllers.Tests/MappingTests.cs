/*
 * Checks that endpoints found by the assembly scan are mapped. It tests how map options set the
 * route prefix, default version, version prefix and path-segment tags, and how an endpoint's own
 * Group and Version override them. It also tests that each HTTP verb reaches its own class on one
 * shared route.
 */
using System.Net;
using Microsoft.AspNetCore.Http.Metadata;
using Microsoft.AspNetCore.Routing;

namespace SELVILOR.FastControllers.Tests;

public class MappingTests
{
    [Fact]
    public async Task Endpoints_found_by_scan_are_mapped_and_answer()
    {
        var client = await TestApp.ClientAsync();

        // The body is a JSON string, hence the quotes.
        Assert.Equal("\"pong\"", await client.GetStringAsync("/internal/v3/ping"));
    }

    [Fact]
    public async Task Map_options_set_prefix_version_and_path_segment_tag_while_Group_and_Version_win()
    {
        var (app, client) = await TestApp.StartAsync(map: options =>
        {
            // The slashes around the prefix are trimmed, so routes start with /api/ and not
            // //api//.
            options.Endpoints.RoutePrefix = "/api/";
            options.Endpoints.DefaultVersion = 2;
            options.Endpoints.VersionPrefix = "ver";
            options.Endpoints.PathSegmentGrouping = 0;
        });

        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/ver2/items/1")).StatusCode);
        // Once a prefix is set, no unprefixed copy of the route exists.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/items/1")).StatusCode);
        // The endpoint's own Group replaces the prefix and its Version the default version.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/internal/ver3/ping")).StatusCode);

        // Reads the mapped route endpoints from the app's data sources to inspect their metadata
        // directly.
        var endpoints = ((IEndpointRouteBuilder)app).DataSources.SelectMany(source => source.Endpoints).OfType<RouteEndpoint>().ToArray();
        string[] TagsOf(string route) => endpoints.Single(e => e.RoutePattern.RawText == route).Metadata.GetMetadata<ITagsMetadata>()!.Tags.ToArray();
        // With grouping index 0, the tag is the first segment of the endpoint's own route,
        // "items", not "api" or "ver2".
        Assert.Equal(["items"], TagsOf("/api/ver2/items/{id}"));
        // Explicit tags replace the path-segment tag; an explicit Group gets none.
        Assert.Equal(["catalog"], TagsOf("/api/ver2/items"));
        Assert.Null(endpoints.Single(e => e.RoutePattern.RawText == "/internal/ver3/ping").Metadata.GetMetadata<ITagsMetadata>());
    }

    [Theory]
    [InlineData("GET")]
    [InlineData("POST")]
    [InlineData("PUT")]
    [InlineData("DELETE")]
    [InlineData("PATCH")]
    public async Task Each_verb_reaches_its_own_endpoint(string verb)
    {
        var client = await TestApp.ClientAsync();

        var response = await client.SendAsync(new HttpRequestMessage(new HttpMethod(verb), "/verbs"));

        // The response body is the verb as a JSON string, which proves that the request reached
        // that verb's own class.
        Assert.Equal($"\"{verb}\"", await response.Content.ReadAsStringAsync());
    }
}
