/*
 * Checks what reaches the client. That covers Created with Location and body, each status helper's
 * status, content type and body, and a named file download. It also covers a registered validator
 * stopping a request before the handler, ?fields= selection, and endpoints that read only route
 * values.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using SELVILOR.FastControllers.Abstractions;
using SELVILOR.FastControllers.Extensions;

namespace SELVILOR.FastControllers.Tests;

public class ResponseTests
{
    [Fact]
    public async Task Created_sends_201_with_location_and_body()
    {
        var client = await TestApp.ClientAsync();

        var response = await client.PostAsJsonAsync("/items", new { name = "desk" });

        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        // OriginalString keeps the relative Location as sent.
        Assert.Equal("/items/9", response.Headers.Location!.OriginalString);
        Assert.Equal("{\"id\":9,\"name\":\"desk\"}", await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Status 299 has no standard reason, so its title is "Error". The 204 has no content type and
    /// an empty body, and plain Respond writes JSON with a charset.
    /// </summary>
    [Theory]
    [InlineData("error", 409, "application/problem+json", "\"title\":\"Conflict\"")]
    [InlineData("unknown-code", 299, "application/problem+json", "\"title\":\"Error\"")]
    [InlineData("not-found", 404, "application/problem+json", "\"detail\":\"no item\"")]
    [InlineData("validation", 400, "application/problem+json", "\"errors\":{\"name\":[\"required\"]}")]
    [InlineData("accepted", 202, "application/json; charset=utf-8", "\"queued\"")]
    [InlineData("none", 204, null, "")]
    public async Task Status_helpers_give_their_status_content_type_and_body(string kind, int status, string? contentType, string body)
    {
        var client = await TestApp.ClientAsync();

        var response = await client.GetAsync($"/problems/{kind}");

        Assert.Equal(status, (int)response.StatusCode);
        Assert.Equal(contentType, response.Content.Headers.ContentType?.ToString());
        // Contains is used so that only the distinctive part of each body is compared.
        Assert.Contains(body, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task File_result_is_a_named_download()
    {
        var client = await TestApp.ClientAsync();

        var response = await client.GetAsync("/problems/file");

        Assert.Equal("text/csv", response.Content.Headers.ContentType!.MediaType);
        Assert.Equal("a,b", await response.Content.ReadAsStringAsync());
        Assert.Equal("items.csv", response.Content.Headers.ContentDisposition!.FileName);
    }

    private sealed class NameRequiredValidator : IFastControllersRequestValidator
    {
        public Task<IDictionary<string, string[]>> ValidateAsync<TRequest>(TRequest request, HttpContext httpContext, CancellationToken ct)
        {
            IDictionary<string, string[]> errors = new Dictionary<string, string[]>();
            // Unlike the example's validator, this rejects only null or empty names, so "  " would
            // pass.
            if (request is CreateItemRequest { Name: null or "" })
            {
                errors["name"] = ["A name is required."];
            }

            return Task.FromResult(errors);
        }
    }

    [Fact]
    public async Task Registered_validator_stops_invalid_requests_with_a_validation_problem()
    {
        // A separate app registers this validator, since the shared test client has none.
        var (_, client) = await TestApp.StartAsync(services =>
        {
            services.AddFastControllers(options => options.Scan(typeof(TestApp).Assembly));
            services.AddAuthorization();
            services.AddSingleton<IFastControllersRequestValidator, NameRequiredValidator>();
        }, options => options.UseAuthentication = false);

        var invalid = await client.PostAsJsonAsync("/items", new { name = "" });
        var valid = await client.PostAsJsonAsync("/items", new { name = "desk" });

        Assert.Equal(HttpStatusCode.BadRequest, invalid.StatusCode);
        var problem = await invalid.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("A name is required.", problem.GetProperty("errors").GetProperty("name")[0].GetString());
        // No Location header shows that the handler never ran.
        Assert.Null(invalid.Headers.Location);
        Assert.Equal(HttpStatusCode.Created, valid.StatusCode);
    }

    /// <summary>
    /// Field names ignore case, and "*" keeps everything even beside other names. Members keep
    /// declaration order whatever order they are asked in. A dotted path keeps one nested member,
    /// while the unselected int Size falls back to 0. Selecting "detail" keeps the whole nested
    /// object, and an empty value keeps all members.
    /// </summary>
    [Theory]
    [InlineData("name", "{\"name\":\"lamp\"}")]
    [InlineData("id,detail.color", "{\"id\":4,\"detail\":{\"color\":\"red\",\"size\":0}}")]
    [InlineData("detail", "{\"detail\":{\"color\":\"red\",\"size\":3}}")]
    [InlineData("*", "{\"id\":4,\"name\":\"lamp\",\"detail\":{\"color\":\"red\",\"size\":3}}")]
    [InlineData("NAME,*", "{\"id\":4,\"name\":\"lamp\",\"detail\":{\"color\":\"red\",\"size\":3}}")]
    [InlineData("", "{\"id\":4,\"name\":\"lamp\",\"detail\":{\"color\":\"red\",\"size\":3}}")]
    public async Task Fields_query_keeps_only_the_selected_members(string fields, string expected)
    {
        var client = await TestApp.ClientAsync();

        Assert.Equal(expected, await client.GetStringAsync($"/items/4?fields={fields}"));
    }

    [Fact]
    public async Task Endpoints_without_a_request_read_route_values_and_answer()
    {
        var client = await TestApp.ClientAsync();

        // The int is written as JSON, so 42 has no quotes.
        Assert.Equal("42", await client.GetStringAsync("/twice/21"));
        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsync("/touch", null)).StatusCode);
    }
}
