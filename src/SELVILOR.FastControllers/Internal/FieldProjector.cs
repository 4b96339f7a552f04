using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SELVILOR.FastControllers.Internal;

/// <summary>
/// Applies a field selection to a value: comma-separated dotted paths, where <c>*</c> selects
/// every member at its level. The value is serialized to a JSON tree, members that are not
/// selected are set to null (a number or boolean is removed, as it may belong to a value type that
/// cannot hold null, and comes back as its default), and the tree is deserialized back to the
/// same type.
/// Explicitly named members win over the <c>*</c> wildcard; <c>*</c> covers every member not
/// named alongside it. Array items receive the wildcard selection of their parent, or the
/// parent selection itself. Values that cannot be serialized or deserialized are returned unchanged.
/// </summary>
internal static class FieldProjector
{
  private const string Wildcard = "*";
  /// <summary>
  /// Once this many distinct expressions are cached, the whole cache is cleared before the next one
  /// is added, so it holds at most this many entries.
  /// </summary>
  private const int SelectorCacheLimit = 256;
  private static readonly ConcurrentDictionary<string, FieldSelection> SelectionCache =
    new(StringComparer.Ordinal);

  public static T Project<T>(T? source, string? fields)
  {
    if(source is null || string.IsNullOrWhiteSpace(fields))
    {
      // A null source passes through unchanged; an empty or blank selection means no projection.
      return source!;
    }

    var expression = fields.Trim();
    if(expression == Wildcard)
    {
      return source;
    }

    // Same-text expressions share one parsed selection; the key is the trimmed text, compared
    // ordinally.
    var selection = GetOrParseSelection(expression);
    // A bare * anywhere in the list, as in "id,*", selects everything and skips serialization.
    if(selection.IncludeAll)
    {
      return source;
    }

    JsonNode? node;
    try
    {
      node = JsonSerializer.SerializeToNode(source);
    }
    catch
    {
      return source;
    }

    if(node is null)
    {
      return source;
    }

    // Pruning sets members to null instead of removing them, so the round trip back to T keeps
    // every property; only numbers and booleans are removed.
    PruneNode(node, selection.Root);

    try
    {
      // A null deserialization result falls back to the unprojected source.
      return JsonSerializer.Deserialize<T>(node) ?? source;
    }
    catch
    {
      return source;
    }
  }

  private static FieldSelection GetOrParseSelection(string fields)
  {
    if(SelectionCache.TryGetValue(fields, out var existing))
    {
      return existing;
    }

    var parsed = Parse(fields);
    // Between this check and TryAdd other threads may add entries, so the limit is approximate; a
    // lost TryAdd still returns the parsed value.
    if(SelectionCache.Count >= SelectorCacheLimit)
    {
      SelectionCache.Clear();
    }

    SelectionCache.TryAdd(fields, parsed);
    return parsed;
  }

  private static FieldSelection Parse(string fields)
  {
    var result = new FieldSelection();
    foreach(var segment in fields.Split(',',
      StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
    {
      if(segment == Wildcard)
      {
        result.IncludeAll = true;
        continue;
      }

      var node = result.Root;
      // Empty path parts are dropped, so "a..b" selects the same as "a.b".
      foreach(var part in segment.Split('.',
        StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
      {
        node = node.GetOrAdd(part);
      }

      // Marks the last part only; a node with Include set keeps its whole subtree.
      node.Include = true;
    }

    return result;
  }

  private static void PruneNode(JsonNode node, FieldNode selection)
  {
    switch(node)
    {
      case JsonObject obj:
        PruneObject(obj, selection);
        break;
      case JsonArray array:
        // For "items.*.name" array items use the * node; for "items.name" they use the "items"
        // node itself.
        var itemSelection = selection.TryGet(Wildcard, out var wildcard) ? wildcard : selection;
        for(var i = 0; i < array.Count; i++)
        {
          if(array[i] is not { } item)
          {
            continue;
          }

          if(item is JsonObject or JsonArray)
          {
            PruneNode(item, itemSelection);
          }
          else if(!itemSelection.Include)
          {
            // A scalar item is kept only when the selection covers it whole.
            array[i] = null;
          }
        }

        break;
    }
  }

  private static void PruneObject(JsonObject obj, FieldNode selection)
  {
    var hasWildcard = selection.TryGet(Wildcard, out var wildcard);
    // Keys are copied first because assigning obj[name] while enumerating the object would
    // invalidate the enumeration.
    foreach(var name in obj.Select(property => property.Key).ToArray())
    {
      if(!selection.TryGet(name, out var leaf))
      {
        if(hasWildcard)
        {
          // `*` covers every object member without an explicit node.
          leaf = wildcard!;
        }
        else
        {
          Unselect(obj, name);
          continue;
        }
      }

      // Null members, whole-selected members and leaf paths are kept as they are.
      if(obj[name] is not { } child || leaf.Include || leaf.Children.Count == 0)
      {
        continue;
      }

      if(child is JsonObject or JsonArray)
      {
        PruneNode(child, leaf);
      }
      else
      {
        // A dotted path selected through a scalar contributes nothing, instead of leaking the scalar.
        Unselect(obj, name);
      }
    }
  }

  private static void Unselect(JsonObject obj, string name)
  {
    if(obj[name] is JsonValue value
      && value.GetValueKind() is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
    {
      obj.Remove(name);
    }
    else
    {
      obj[name] = null;
    }
  }

  private sealed class FieldSelection
  {
    public bool IncludeAll { get; set; }

    public FieldNode Root { get; } = new();
  }

  private sealed class FieldNode
  {
    /// <summary>
    /// Member names match case-insensitively, so "Name" and "name" select the same JSON member.
    /// </summary>
    private readonly Dictionary<string, FieldNode> _children = new(StringComparer.OrdinalIgnoreCase);

    public bool Include { get; set; }

    public IReadOnlyDictionary<string, FieldNode> Children => _children;

    public FieldNode GetOrAdd(string segment)
    {
      if(_children.TryGetValue(segment, out var node))
      {
        return node;
      }

      node = new FieldNode();
      _children[segment] = node;
      return node;
    }

    public bool TryGet(string segment, out FieldNode node)
    {
      return _children.TryGetValue(segment, out node!);
    }
  }
}
