/*
 * Tests the MCP tools in two groups. The documentation tools list, search and fetch sections of an
 * embedded readme. The project tools scan a consumer folder's .cs files for classes deriving from
 * the FastController bases. The last test starts the built server as a child process and talks to
 * it over stdio.
 */
using System.Text.Json;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using SELVILOR.FastControllers.Mcp;

namespace SELVILOR.FastControllers.Tests;

public class McpTests
{
    [Fact]
    public void Documentation_tools_list_search_and_get_sections_of_the_embedded_readme()
    {
        // Section ids are lowercase slugs of the headings.
        Assert.Contains(FastControllersTools.ListDocumentationSections(), section => section.Id == "request-binding-precedence");
        // Search ignores case, so "PRECEDENCE" finds the section.
        Assert.Contains(FastControllersTools.SearchDocumentation("PRECEDENCE"), section => section.Id == "request-binding-precedence");
        Assert.Empty(FastControllersTools.SearchDocumentation("no-such-text-anywhere"));
        // A whitespace-only query matches every section rather than none.
        Assert.Equal(FastControllersTools.ListDocumentationSections().Count, FastControllersTools.SearchDocumentation(" ").Count);

        var byId = FastControllersTools.GetDocumentationSection("request-binding-precedence");
        // Level is the heading depth, which is 3 for a "###" heading.
        Assert.Equal(3, byId.Level);
        Assert.StartsWith("### Request binding: precedence", byId.Markdown);
        // A section's markdown ends before the following "## Validation" section.
        Assert.DoesNotContain("## Validation", byId.Markdown);
        // Looking a section up by its title, in any case, returns the same record as looking it up
        // by its id.
        Assert.Equal(byId, FastControllersTools.GetDocumentationSection("request binding: PRECEDENCE"));
        // An unknown section throws instead of returning null.
        Assert.Throws<ArgumentException>(() => FastControllersTools.GetDocumentationSection("no-such-section"));
    }

    [Fact]
    public void Project_tools_list_and_get_endpoint_classes_of_a_consumer_folder()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(root, "Api"));
        // Files under bin and obj folders at any depth are skipped, so Copy and Gen must not
        // appear.
        Directory.CreateDirectory(Path.Combine(root, "bin"));
        Directory.CreateDirectory(Path.Combine(root, "src", "obj"));
        // GetOrder's declaration spans several lines, and its generic arguments are kept in
        // BaseType. Service derives from something else and is not listed.
        File.WriteAllText(Path.Combine(root, "Api", "Orders.cs"),
            "public sealed class GetOrder : FastController<OrderRequest, Order>\n{\n}\n" +
            "public class ListOrders : FastControllerWithFields<ListRequest, Order[]> { }\n" +
            "public class Service : IService { }\n");
        File.WriteAllText(Path.Combine(root, "Ping.cs"), "class Ping : FastControllerWithoutRequest { }");
        File.WriteAllText(Path.Combine(root, "bin", "Copy.cs"), "class Copy : FastController { }");
        File.WriteAllText(Path.Combine(root, "src", "obj", "Gen.cs"), "class Gen : FastController { }");

        var endpoints = FastControllersTools.ListProjectEndpoints(root);

        Assert.Equal(["GetOrder", "ListOrders", "Ping"], endpoints.Select(endpoint => endpoint.Name));
        Assert.Equal("FastController<OrderRequest, Order>", endpoints[0].BaseType);
        // Paths are relative to the root and use forward slashes.
        Assert.Equal("Api/Orders.cs", endpoints[0].RelativePath);
        Assert.Equal("Ping", FastControllersTools.GetProjectEndpoint("Ping.cs", root).Name);
        // A path that climbs above the given root is rejected.
        Assert.Throws<ArgumentException>(() => FastControllersTools.GetProjectEndpoint("../Ping.cs", Path.Combine(root, "Api")));
        Assert.Throws<ArgumentException>(() => FastControllersTools.GetProjectEndpoint("Api/Missing.cs", root));

        // The variable supplies the root when no folder is passed, and resetting it in finally
        // keeps it from leaking into other tests.
        Environment.SetEnvironmentVariable("FASTCONTROLLERS_PROJECT_PATH", Path.Combine(root, "Api"));
        try
        {
            Assert.Equal(["GetOrder", "ListOrders"], FastControllersTools.ListProjectEndpoints().Select(endpoint => endpoint.Name));
        }
        finally
        {
            Environment.SetEnvironmentVariable("FASTCONTROLLERS_PROJECT_PATH", null);
        }
    }

    [Fact]
    public async Task Server_over_stdio_lists_its_tools_and_answers_a_call()
    {
        // The program's own build output, whose runtime settings name its own framework.
        var testOutput = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
        // The test output folder's parent and own names give the build configuration and target
        // framework, so the server dll built with the same settings is used.
        var server = Path.Combine(testOutput.FullName, "../../../../../src/SELVILOR.FastControllers.Mcp/bin",
            testOutput.Parent!.Name, testOutput.Name, "SELVILOR.FastControllers.Mcp.dll");
        var transport = new StdioClientTransport(new StdioClientTransportOptions { Command = "dotnet", Arguments = [server] });
        await using var client = await McpClient.CreateAsync(transport);

        var tools = await client.ListToolsAsync();
        var result = await client.CallToolAsync("get_documentation_section",
            new Dictionary<string, object?> { ["section"] = "request-binding-precedence" });

        // The names are sorted before comparison, so the server's listing order does not matter.
        Assert.Equal(
            ["get_documentation_section", "get_project_endpoint", "list_documentation_sections", "list_project_endpoints", "search_documentation"],
            tools.Select(tool => tool.Name).Order());
        // The tool's first content block is the section as JSON text, with a camelCase title
        // property.
        var section = JsonDocument.Parse(((TextContentBlock)result.Content[0]).Text).RootElement;
        Assert.Equal("Request binding: precedence", section.GetProperty("title").GetString());
    }
}
