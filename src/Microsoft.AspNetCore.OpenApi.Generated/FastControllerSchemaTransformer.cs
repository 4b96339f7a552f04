/*
 * Fills OpenAPI schema descriptions and examples from a cache of XML documentation entries keyed
 * by normalized documentation IDs. XmlDocSchemaTransformer looks up the schema's CLR type first,
 * then the owning property, whose text replaces the type's. A property schema whose metadata holds
 * a non-empty x-schema-id string keeps its reference and gets the text in metadata keys instead.
 * Example strings go through Parse, which turns non-JSON text into a JSON string node.
 */
using Microsoft.OpenApi;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;

namespace Microsoft.AspNetCore.OpenApi.Generated
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.AspNetCore.OpenApi.SourceGenerators, Version=11.0.0.0, Culture=neutral, PublicKeyToken=adb9793829ddae60", "11.0.0.0")]
    internal sealed class XmlDocSchemaTransformer : global::Microsoft.AspNetCore.OpenApi.IOpenApiSchemaTransformer
    {
        public global::System.Threading.Tasks.Task TransformAsync(global::Microsoft.OpenApi.OpenApiSchema schema, global::Microsoft.AspNetCore.OpenApi.OpenApiSchemaTransformerContext context, global::System.Threading.CancellationToken cancellationToken)
        {
            // The type entry is applied first, so a matching property entry below overwrites
            // Description and Examples on inline schemas.
            if (DocumentationCache.Cache.TryGetValue(DocumentationIdBuilder.NormalizeDocId(DocumentationIdBuilder.CreateDocumentationId(context.JsonTypeInfo.Type)), out var typeSummary))
            {
                schema.Description = typeSummary.Summary;
                // Only the first example is used; a missing or empty list leaves Examples as it
                // was.
                if (typeSummary.Examples?.FirstOrDefault() is not null and var typeExample)
                {
                    schema.Examples = new List<JsonNode> { typeExample.Parse() };
                }
            }

            if (context.JsonPropertyInfo?.AttributeProvider is PropertyInfo property &&
                DocumentationCache.Cache.TryGetValue(DocumentationIdBuilder.NormalizeDocId(DocumentationIdBuilder.CreateDocumentationId(property)), out var propertySummary))
            {
                var description = propertySummary.Summary;
                // Summary and value are joined with a newline, e.g. "Name" and "Alice" give
                // "Name\nAlice"; with an empty summary the value alone is used, and with an empty
                // value the summary stands alone.
                if (!string.IsNullOrEmpty(description) && !string.IsNullOrEmpty(propertySummary.Value))
                {
                    description += $"\n{propertySummary.Value}";
                }
                else if (string.IsNullOrEmpty(description))
                {
                    description = propertySummary.Value;
                }

                // A missing metadata dictionary, a missing key, or a non-string or empty id all
                // count as an inline schema.
                if (schema.Metadata is null || !schema.Metadata.TryGetValue("x-schema-id", out var idVal) || string.IsNullOrEmpty(idVal as string))
                {
                    // Inline property schema — set directly on the property schema
                    schema.Description = description;
                    if (propertySummary.Examples?.FirstOrDefault() is not null and var propertyExample)
                    {
                        schema.Examples = new List<JsonNode> { propertyExample.Parse() };
                    }
                }
                else
                {
                    // $ref schema — preserve the $ref (can't mix with sibling properties in OpenAPI 3.0)
                    // and store description/example on the $ref schema's metadata for the renderer
                    if (!string.IsNullOrEmpty(description))
                    {
                        // An empty description writes no key, so any earlier value under it stays.
                        schema.Metadata["x-ref-description"] = description;
                    }
                    if (propertySummary.Examples?.FirstOrDefault() is not null and var refExample)
                    {
                        schema.Metadata["x-ref-example"] = refExample.Parse();
                    }
                }
            }

            return Task.CompletedTask;
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.AspNetCore.OpenApi.SourceGenerators, Version=11.0.0.0, Culture=neutral, PublicKeyToken=adb9793829ddae60", "11.0.0.0")]
    internal static class JsonNodeParsing
    {
        public static JsonNode? Parse(this string json)
        {
            // Null input yields null instead of reaching the parser.
            if (json is null) return null;
            try
            {
                return JsonNode.Parse(json);
            }
            catch (JsonException)
            {
                // MCP should return a JSON string as valid JSON (with quotes)
                try
                {
                    // Fallback for plain text: only double quotes are escaped, so hello becomes
                    // the JSON string "hello".
                    return JsonNode.Parse($"\"{json.Replace("\"", "\\\"")}\"");
                }
                catch (JsonException)
                {
                    // Text that is still invalid after wrapping, such as one ending in a
                    // backslash, yields null.
                    return null;
                }
            }
        }
    }
}
