/*
 * Runs a Model Context Protocol server over standard input and output whose tools answer questions
 * about SELVILOR.FastControllers. Documentation tools reload and reparse the README embedded in
 * this assembly on every call, so nothing is cached between requests. Endpoint tools first pick a
 * project directory, then scan every .cs file outside bin and obj folders and return each class
 * whose declaration derives from a FastController base type, together with its path and file text.
 * Logging goes to standard error so that standard output carries only protocol messages.
 */
using ModelContextProtocol.Server;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;

namespace SELVILOR.FastControllers.Mcp;

public sealed record DocumentationSection(string Id, string Title, int Level, string Markdown);
public static class DocumentationCatalog
{
    public static IReadOnlyList<DocumentationSection> Load()
    {
        var assembly = typeof(DocumentationCatalog).Assembly;
        // Single throws unless exactly one embedded resource name ends with README.md.
        var name = Enumerable.Single(assembly.GetManifestResourceNames(), n => n.EndsWith("README.md", StringComparison.Ordinal));
        using var stream = assembly.GetManifestResourceStream(name) ?? throw new InvalidOperationException($"Embedded resource '{name}' was not found.");
        using var reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd());
    }

    public static IReadOnlyList<DocumentationSection> Search(IEnumerable<DocumentationSection> sections, string query)
    {
        ArgumentNullException.ThrowIfNull(sections);
        return string.IsNullOrWhiteSpace(query)
            ? sections.ToArray()
            : sections.Where(section => section.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
                || section.Markdown.Contains(query, StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    private static IReadOnlyList<DocumentationSection> Parse(string markdown)
    {
        var sections = new List<DocumentationSection>();
        string? title = null;
        var level = 0;
        StringBuilder? body = null;
        // CRLF is normalised first so that splitting on '\n' leaves no trailing '\r' in titles.
        // Lines before the first heading are dropped because body stays null until a heading is
        // seen.
        foreach (var line in markdown.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            // Only "## " and "### " start sections. "# " and "#### " lines score 0 and are
            // appended to the current body. For example, "## Request binding" gives level 2.
            var nextLevel = line.StartsWith("### ", StringComparison.Ordinal) ? 3 : line.StartsWith("## ", StringComparison.Ordinal) ? 2 : 0;
            if (nextLevel > 0)
            {
                // A new heading closes the section collected so far. Its body includes its own
                // heading line.
                if (title is not null && body is not null) sections.Add(new DocumentationSection(Slug(title), title, level, body.ToString().Trim()));
                level = nextLevel;
                // The slice skips the hashes and the following space, so for level 3 it starts at
                // index 4.
                title = line[(nextLevel + 1)..].Trim();
                body = new StringBuilder().AppendLine(line);
            }
            else body?.AppendLine(line);
        }
        // The last section has no following heading, so it is flushed here.
        if (title is not null && body is not null) sections.Add(new DocumentationSection(Slug(title), title, level, body.ToString().Trim()));
        return sections;
    }
    /// <summary>
    /// Lowercases the title and turns each run of other characters into one hyphen, so "Request
    /// Binding Precedence" becomes "request-binding-precedence". Equal titles give equal ids.
    /// </summary>
    private static string Slug(string value) => Regex.Replace(value.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
}

public sealed record ProjectEndpoint(string Name, string BaseType, string RelativePath, string Source);
public static partial class EndpointCatalog
{
    public static IReadOnlyList<ProjectEndpoint> Load(string projectDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDirectory);
        var root = Path.GetFullPath(projectDirectory);
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException($"Project directory was not found: {root}");

        // Sorting by path and then by class name, ignoring case, gives the same order on every
        // run, whatever order the file system enumerates in.
        return Directory.EnumerateFiles(root, "*.cs", SearchOption.AllDirectories)
            .Where(path => !IsBuildOutput(root, path))
            .SelectMany(path => Parse(root, path))
            .OrderBy(endpoint => endpoint.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ThenBy(endpoint => endpoint.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public static ProjectEndpoint Get(string projectDirectory, string relativePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        var root = Path.GetFullPath(projectDirectory);
        var full = Path.GetFullPath(Path.Combine(root, relativePath));
        var relative = Path.GetRelativePath(root, full);
        // The path is rejected if it resolves outside the root. For example, "../x.cs" yields a
        // relative path starting with "..". A target on another drive yields a rooted relative
        // path.
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative)) throw new ArgumentException("Endpoint path must remain inside the configured project directory.", nameof(relativePath));
        // Rescans the whole project and compares forward-slash paths. If a file declares several
        // endpoints, the first one by name is returned.
        return Load(root).FirstOrDefault(endpoint => endpoint.RelativePath.Equals(relative.Replace(Path.DirectorySeparatorChar, '/'), StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"No FastController endpoint was found at '{relativePath}'.", nameof(relativePath));
    }

    private static IEnumerable<ProjectEndpoint> Parse(string root, string path)
    {
        // The whole file text becomes the Source of every endpoint matched in that file.
        var source = File.ReadAllText(path);
        foreach (Match match in EndpointPattern().Matches(source))
            yield return new ProjectEndpoint(match.Groups["name"].Value, match.Groups["base"].Value.Trim(), Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/'), source);
    }

    private static bool IsBuildOutput(string root, string path)
    {
        var relative = Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/');
        // A bin or obj folder is excluded both at the root and at any depth below it.
        return relative.StartsWith("bin/", StringComparison.OrdinalIgnoreCase) || relative.StartsWith("obj/", StringComparison.OrdinalIgnoreCase) || relative.Contains("/bin/", StringComparison.OrdinalIgnoreCase) || relative.Contains("/obj/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches "class Name : " followed by FastController, FastControllerWithFields or
    /// FastControllerWithoutRequest, with optional generic arguments on the same line before any
    /// '{'. For example, "class GetUser : FastController&lt;Req, Res&gt;" gives name GetUser and
    /// base "FastController&lt;Req, Res&gt;". The base must come first after the colon.
    /// </summary>
    [GeneratedRegex(@"\bclass\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)\s*:\s*(?<base>FastController(?:WithFields|WithoutRequest)?(?:<[^\r\n{]+>)?)", RegexOptions.CultureInvariant)]
    private static partial Regex EndpointPattern();
}

[McpServerToolType]
public static class FastControllersTools
{
    [McpServerTool, Description("Lists SELVILOR.FastControllers documentation sections embedded from the package README.")]
    public static IReadOnlyList<DocumentationSectionSummary> ListDocumentationSections()
        => DocumentationCatalog.Load().Select(section => new DocumentationSectionSummary(section.Id, section.Title, section.Level)).ToArray();

    [McpServerTool, Description("Searches SELVILOR.FastControllers package documentation.")]
    public static IReadOnlyList<DocumentationSectionSummary> SearchDocumentation(
        [Description("Text such as binding, validation, MapFastControllers, fields, or testing.")] string query)
        => DocumentationCatalog.Search(DocumentationCatalog.Load(), query).Select(section => new DocumentationSectionSummary(section.Id, section.Title, section.Level)).ToArray();

    [McpServerTool, Description("Returns one SELVILOR.FastControllers documentation section as Markdown.")]
    public static DocumentationSection GetDocumentationSection(
        [Description("The section id or title, such as request-binding-precedence.")] string section)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(section);
        // Accepts either the id or the title, ignoring case. If more than one section matches,
        // SingleOrDefault throws rather than choosing one.
        return DocumentationCatalog.Load().SingleOrDefault(item => item.Id.Equals(section, StringComparison.OrdinalIgnoreCase) || item.Title.Equals(section, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"No documentation section named '{section}' was found.", nameof(section));
    }

    [McpServerTool, Description("Lists FastController endpoint classes in a consumer project. Uses FASTCONTROLLERS_PROJECT_PATH or the supplied path.")]
    public static IReadOnlyList<ProjectEndpoint> ListProjectEndpoints(
        [Description("Optional consumer project or solution directory.")] string? projectPath = null)
        => EndpointCatalog.Load(ResolveProjectPath(projectPath));

    [McpServerTool, Description("Returns one FastController endpoint source file from a consumer project.")]
    public static ProjectEndpoint GetProjectEndpoint(
        [Description("Endpoint path relative to the consumer project directory.")] string relativePath,
        [Description("Optional consumer project or solution directory.")] string? projectPath = null)
        => EndpointCatalog.Get(ResolveProjectPath(projectPath), relativePath);

    private static string ResolveProjectPath(string? projectPath)
        => Path.GetFullPath(projectPath ?? Environment.GetEnvironmentVariable("FASTCONTROLLERS_PROJECT_PATH") ?? Directory.GetCurrentDirectory());
}

public sealed record DocumentationSectionSummary(string Id, string Title, int Level);
public static class McpProgram
{
    public static async Task Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        // A Trace threshold sends every log level to standard error, leaving standard output free
        // for the stdio transport.
        builder.Logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace);
        // The tool methods come from types in this assembly marked McpServerToolType, such as
        // FastControllersTools.
        builder.Services.AddMcpServer().WithStdioServerTransport().WithToolsFromAssembly();
        await builder.Build().RunAsync();
    }
}
