/*
 * Serves an in-memory item catalogue over HTTP. One shared ItemStore sits behind five endpoint
 * classes, which take it through their constructors. Each endpoint declares its route, response
 * metadata and access rules in Configure, and HandleAsync answers through the result helpers.
 * ItemValidator checks only create requests, rejecting a missing or blank name. CreateItem passes
 * Name on with the null-forgiving operator, so it depends on that validator running first.
 */
using Microsoft.AspNetCore.Mvc;
using SELVILOR.FastControllers.Abstractions;

namespace SELVILOR.FastControllers.Example;

// Members are nullable so that ?fields= can leave out the ones not selected.
public sealed record Item(int? Id, string? Name, string? Color);

public sealed record Status(string Name, int Items);

/// <summary>
/// The in-memory list the endpoints share; it starts with three items and is lost on exit.
/// </summary>
public sealed class ItemStore
{
    /// <summary>
    /// The list is also the lock object for every member. The seed gives ids 1 to 3, so the first
    /// Add yields id 4.
    /// </summary>
    private readonly List<Item> _items = [new(1, "lamp", "red"), new(2, "desk", "oak"), new(3, "chair", "red")];

    /// <summary>
    /// Takes a snapshot under the lock, so callers such as Find and GetStatus can enumerate it
    /// while other requests add or remove items.
    /// </summary>
    public Item[] All() { lock (_items) return _items.ToArray(); }

    /// <summary>
    /// Scans a full copy rather than the live list and returns null when no id matches.
    /// </summary>
    public Item? Find(int id) => All().FirstOrDefault(item => item.Id == id);

    public Item Add(string name, string? color)
    {
        lock (_items)
        {
            // The next id is the highest id plus one, not the count plus one. With ids 1, 2, 3,
            // removing 2 still gives 4, but removing 3 gives 3 again. The empty check is needed
            // because Max over int? on an empty list returns null, and null + 1 would give an item
            // with no id.
            var item = new Item(_items.Count == 0 ? 1 : _items.Max(i => i.Id) + 1, name, color);
            _items.Add(item);
            return item;
        }
    }

    /// <summary>
    /// Returns true when at least one item had the id. Because ids are unique here, at most one is
    /// removed.
    /// </summary>
    public bool Remove(int id) { lock (_items) return _items.RemoveAll(item => item.Id == id) > 0; }
}

public sealed class ItemValidator : IFastControllersRequestValidator
{
    public Task<IDictionary<string, string[]>> ValidateAsync<TRequest>(TRequest request, HttpContext httpContext, CancellationToken ct)
    {
        IDictionary<string, string[]> errors = new Dictionary<string, string[]>();
        // Any other request type gets an empty dictionary back. The property pattern also skips a
        // null request, and IsNullOrWhiteSpace rejects a name of only spaces.
        if (request is CreateItemRequest { Name: var name } && string.IsNullOrWhiteSpace(name))
        {
            errors["name"] = ["A name is required."];
        }

        return Task.FromResult(errors);
    }
}

public sealed class GetItemRequest : IHasFields
{
    public int Id { get; set; }

    /// <summary>
    /// The empty default makes a request without ?fields= return every member.
    /// </summary>
    public string Fields { get; set; } = "";

    /// <summary>
    /// The value is bound from the request header, not the query, and stays null when the header is
    /// absent.
    /// </summary>
    [FromHeader(Name = "X-Request-Id")]
    public string? RequestId { get; set; }
}

public sealed class GetItem : FastControllerWithFields<GetItemRequest, Item>
{
    private readonly ItemStore _store;

    public GetItem(ItemStore store) => _store = store;

    public override void Configure()
    {
        Get("items/{id}");
        Summary("Reads one item; ?fields=name,color keeps only those members.");
        Produces<Item>();
        ProducesProblem(StatusCodes.Status404NotFound);
        Example(StatusCodes.Status200OK, new Item(1, "lamp", "red"));
    }

    public override Task<IResult> HandleAsync(GetItemRequest req, CancellationToken ct)
    {
        if (req.RequestId is not null)
        {
            // Echoes the caller's id before the lookup, so it is sent on 404 responses too.
            HttpContext.Response.Headers["X-Request-Id"] = req.RequestId;
        }

        var item = _store.Find(req.Id);
        return Task.FromResult(item is null ? NotFoundProblem($"Item {req.Id} does not exist.") : Ok(item));
    }
}

public sealed class ListItemsRequest
{
    /// <summary>
    /// Binds every repeated colors key into the array. The empty default stands for no filter.
    /// </summary>
    [FromQuery(Name = "colors")]
    public string[] Colors { get; set; } = [];
}

public sealed class ListItems : FastController<ListItemsRequest, Item[]>
{
    private readonly ItemStore _store;

    public ListItems(ItemStore store) => _store = store;

    public override void Configure() => Get("items");

    public override Task<IResult> HandleAsync(ListItemsRequest req, CancellationToken ct) =>
        Task.FromResult(Ok(_store.All().Where(item => req.Colors.Length == 0 || req.Colors.Contains(item.Color)).ToArray()));
}

public sealed class CreateItemRequest
{
    public string? Name { get; set; }

    public string? Color { get; set; }
}

public sealed class CreateItem : FastController<CreateItemRequest, Item>
{
    private readonly ItemStore _store;

    public CreateItem(ItemStore store) => _store = store;

    public override void Configure()
    {
        Post("items");
        // Restricts creation to callers in the admin role.
        Roles("admin");
        ProducesValidationProblem();
    }

    public override Task<IResult> HandleAsync(CreateItemRequest req, CancellationToken ct)
    {
        var item = _store.Add(req.Name!, req.Color);
        // The Location path is written out by hand and matches Program's "api" prefix and default
        // version 1. Item 4 gives /api/v1/items/4, so changing those map options means changing
        // this string.
        return Task.FromResult(Created($"/api/v1/items/{item.Id}", item));
    }
}

public sealed class DeleteItemRequest
{
    public int Id { get; set; }
}

public sealed class DeleteItem : FastController<DeleteItemRequest>
{
    private readonly ItemStore _store;

    public DeleteItem(ItemStore store) => _store = store;

    public override void Configure()
    {
        Delete("items/{id}");
        // A caller passes by satisfying either named policy, which Program defines as the admin
        // and editor roles.
        AnyOfPolicies("admins", "editors");
    }

    public override Task<IResult> HandleAsync(DeleteItemRequest req, CancellationToken ct) =>
        Task.FromResult(_store.Remove(req.Id) ? NoContent() : NotFoundProblem($"Item {req.Id} does not exist."));
}

public sealed class GetStatus : FastControllerWithoutRequest<Status>
{
    private readonly ItemStore _store;

    public GetStatus(ItemStore store) => _store = store;

    public override void Configure()
    {
        Get("status");
        // Opts this one endpoint out of authentication, so it answers without a signed-in caller.
        AllowAnonymous();
    }

    /// <summary>
    /// Counts a snapshot, so the number may already be stale when sent.
    /// </summary>
    public override Task<IResult> HandleAsync(CancellationToken ct) => Task.FromResult(Ok(new Status("ok", _store.All().Length)));
}
