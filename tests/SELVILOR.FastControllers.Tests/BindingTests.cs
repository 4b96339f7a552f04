/*
 * Checks how BindRequest properties are filled from the route, headers, query and JSON body.
 * GetBound and PostBound return the bound object unchanged, so each test reads back what binding
 * produced and compares property by property. Malformed JSON needs a real Kestrel server to show
 * its 400.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace SELVILOR.FastControllers.Tests;

public class BindingTests
{
    /// <summary>
    /// Web defaults read the camelCase property names the endpoints write.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    private static async Task<BindRequest> SendAsync(HttpRequestMessage request)
    {
        var client = await TestApp.ClientAsync();
        var response = await client.SendAsync(request);
        // Checking the status first makes a binding failure show up as a wrong status rather than
        // a JSON error.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<BindRequest>(Web))!;
    }

    [Fact]
    public async Task Get_binds_route_header_query_and_implicit_query()
    {
        // The ids are given both comma-separated and as a repeated key, and the two forms are
        // merged into 1, 2, 3. Search and page have no attribute and still come from the query on
        // GET.
        var request = new HttpRequestMessage(HttpMethod.Get, "/bind/5?ids=1,2&ids=3&search=lamp&page=4");
        request.Headers.Add("X-Tenant", "acme");

        var bound = await SendAsync(request);

        Assert.Equal(5, bound.Id);
        Assert.Equal("acme", bound.Tenant);
        Assert.Equal([1, 2, 3], bound.Ids);
        Assert.Equal("lamp", bound.Search);
        Assert.Equal(4, bound.Page);
    }

    [Fact]
    public async Task Bracket_collection_keys_bind_and_blank_values_keep_the_defaults()
    {
        // The ids[] bracket keys bind like plain ids. The blank page= and sort= leave Page at 1
        // and Sort at ["name"] instead of failing.
        var bound = await SendAsync(new HttpRequestMessage(HttpMethod.Get, "/bind/1?ids[]=7&ids[]=8&page=&sort="));

        Assert.Equal([7, 8], bound.Ids);
        Assert.Equal(1, bound.Page);
        Assert.Equal(["name"], bound.Sort!);
    }

    [Fact]
    public async Task Post_reads_the_body_then_attributes_override_it_and_the_query_does_not_reach_implicit_properties()
    {
        // The route id 5 beats the body id 1. The query's search and page are ignored because on
        // POST the implicit properties come from the body.
        var request = new HttpRequestMessage(HttpMethod.Post, "/bind/5?search=query&page=9")
        {
            Content = JsonContent.Create(new { id = 1, search = "body", page = 2, sort = (string[]?)null })
        };

        var bound = await SendAsync(request);

        Assert.Equal(5, bound.Id);
        Assert.Equal("body", bound.Search);
        Assert.Equal(2, bound.Page);
        // The body's null collection gets the request type's own default back.
        Assert.Equal(["name"], bound.Sort!);
    }

    [Fact]
    public async Task Malformed_json_body_gives_400()
    {
        // The 400 comes from the web server, which the in-memory test server does not emulate.
        var (_, client) = await TestApp.StartAsync(kestrel: true);

        var response = await client.PostAsync("/bind/1", new StringContent("{\"search\":", Encoding.UTF8, "application/json"));

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }
}
