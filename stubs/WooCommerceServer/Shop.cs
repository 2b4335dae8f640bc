// Stand-in for the shop (WordPress with WooCommerce): products, variations, categories,
// attributes, terms and orders in memory, with the rules of a shop that the program relies on.
using System.Text.Json.Nodes;

/// <summary>
/// Holds every kind of object as JSON keyed by an id from one counter shared by all kinds, merges
/// request bodies into stored objects, and refuses duplicates with WooCommerce-style error bodies.
/// </summary>
public class Shop
{
    public readonly SortedDictionary<int, JsonObject> Products = new SortedDictionary<int, JsonObject>();
    public readonly SortedDictionary<int, JsonObject> Variations = new SortedDictionary<int, JsonObject>();
    public readonly SortedDictionary<int, JsonObject> Categories = new SortedDictionary<int, JsonObject>();
    public readonly SortedDictionary<int, JsonObject> Attributes = new SortedDictionary<int, JsonObject>();
    public readonly SortedDictionary<int, JsonObject> Terms = new SortedDictionary<int, JsonObject>();
    public readonly SortedDictionary<int, JsonObject> Orders = new SortedDictionary<int, JsonObject>();
    private int nextId = 15;

    public Shop()
    {
        // A store in British English names its default category so.
        Categories[nextId] = new JsonObject { ["id"] = nextId++, ["name"] = "Uncategorised", ["slug"] = "uncategorised", ["parent"] = 0, ["description"] = "", ["display"] = "default", ["count"] = 0 };
    }

    public static JsonObject Error(string code, string message) => new JsonObject { ["code"] = code, ["message"] = message, ["data"] = new JsonObject { ["status"] = 400 } };

    private static IResult Refuse(string code, string message, int status = 400) => Results.Json(Error(code, message), statusCode: status);

    public IResult Page(IEnumerable<JsonObject> items, HttpRequest request)
    {
        int page = int.TryParse(request.Query["page"], out var p) ? p : 1;
        // No upper bound is put on per_page here; WordPress refuses values above 100.
        int perPage = int.TryParse(request.Query["per_page"], out var n) ? n : 10;
        return Results.Json(new JsonArray(items.Skip((page - 1) * perPage).Take(perPage).Select(i => i.DeepClone()).ToArray()));
    }

    public IResult Found(SortedDictionary<int, JsonObject> items, int id) =>
        items.TryGetValue(id, out var item) ? Results.Json(item) : Refuse("woocommerce_rest_invalid_id", "Invalid ID.", 404);

    /// <summary>A field sent as null leaves the stored value as it was.</summary>
    private static void Merge(JsonObject target, JsonObject body)
    {
        foreach (var field in body)
        {
            if (field.Value != null && field.Key != "id")
                target[field.Key] = field.Value.DeepClone();
        }
    }

    public IResult Update(SortedDictionary<int, JsonObject> items, int id, JsonObject body)
    {
        if (!items.TryGetValue(id, out var item))
            return Refuse("woocommerce_rest_invalid_id", "Invalid ID.", 404);
        Merge(item, body);
        return Results.Json(item);
    }

    private bool SkuTaken(JsonObject body, int id)
    {
        string sku = (string)body["sku"];
        return !string.IsNullOrEmpty(sku) && Products.Values.Concat(Variations.Values).Any(i => (string)i["sku"] == sku && (int)i["id"] != id);
    }

    /// <summary>
    /// Images only get an id and keep the src as sent, where WooCommerce downloads each into its
    /// media library and returns the copy's address.
    /// </summary>
    private void NameImages(JsonObject product)
    {
        foreach (JsonObject image in product["images"].AsArray())
        {
            if (image["id"] == null || (int)image["id"] == 0)
                image["id"] = nextId++;
        }
        foreach (JsonObject line in product["categories"].AsArray())
        {
            if (line["id"] != null && Categories.TryGetValue((int)line["id"], out var category))
            {
                line["name"] = category["name"]?.DeepClone();
                line["slug"] = category["slug"]?.DeepClone();
            }
        }
    }

    public IResult AddProduct(JsonObject body)
    {
        if (SkuTaken(body, 0))
            return Refuse("product_invalid_sku", "Invalid or duplicated SKU.");
        var product = new JsonObject
        {
            ["id"] = nextId, ["name"] = "", ["type"] = "simple", ["status"] = "publish", ["sku"] = "", ["parent_id"] = 0,
            ["dimensions"] = new JsonObject { ["length"] = "", ["width"] = "", ["height"] = "" },
            ["images"] = new JsonArray(), ["categories"] = new JsonArray(), ["attributes"] = new JsonArray()
        };
        Products[nextId++] = product;
        Merge(product, body);
        NameImages(product);
        return Results.Json(product, statusCode: 201);
    }

    public IResult UpdateProduct(int id, JsonObject body)
    {
        if (SkuTaken(body, id))
            return Refuse("product_invalid_sku", "Invalid or duplicated SKU.");
        var result = Update(Products, id, body);
        if (Products.TryGetValue(id, out var product))
            NameImages(product);
        return result;
    }

    private void NameImage(JsonObject variation)
    {
        var image = variation["image"].AsObject();
        if ((image["id"] == null || (int)image["id"] == 0) && !string.IsNullOrEmpty((string)image["src"]))
            image["id"] = nextId++;
    }

    public IResult AddVariation(int parent, JsonObject body)
    {
        if (!Products.ContainsKey(parent))
            return Refuse("woocommerce_rest_product_invalid_id", "Invalid product ID.", 404);
        if (SkuTaken(body, 0))
            return Refuse("product_invalid_sku", "Invalid or duplicated SKU.");
        var variation = new JsonObject
        {
            ["id"] = nextId, ["parent_id"] = parent, ["sku"] = "", ["description"] = "",
            ["dimensions"] = new JsonObject { ["length"] = "", ["width"] = "", ["height"] = "" },
            ["image"] = new JsonObject { ["id"] = 0, ["src"] = "", ["name"] = "", ["alt"] = "" },
            ["attributes"] = new JsonArray()
        };
        Variations[nextId++] = variation;
        Merge(variation, body);
        NameImage(variation);
        return Results.Json(variation, statusCode: 201);
    }

    public IResult UpdateVariation(int parent, int id, JsonObject body)
    {
        if (!Variations.TryGetValue(id, out var variation) || (int)variation["parent_id"] != parent)
            return Refuse("woocommerce_rest_product_variation_invalid_id", "Invalid product variation ID.", 404);
        if (SkuTaken(body, id))
            return Refuse("product_invalid_sku", "Invalid or duplicated SKU.");
        Merge(variation, body);
        NameImage(variation);
        return Results.Json(variation);
    }

    /// <summary>A term name keeps & as &amp;, as WordPress stores it.</summary>
    private static string TermName(JsonObject body) =>
        ((string)body["name"] ?? "").Replace("&amp;", "&").Replace("&", "&amp;");

    private static string Slug(JsonObject body) =>
        (string)body["slug"] ?? System.Text.RegularExpressions.Regex.Replace(TermName(body).Replace("&amp;", "").ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');

    public IResult AddCategory(JsonObject body)
    {
        string name = TermName(body), slug = Slug(body);
        int parent = (int?)body["parent"] ?? 0;
        if (Categories.Values.Any(c => (string)c["slug"] == slug || ((string)c["name"] == name && (int)c["parent"] == parent)))
            return Refuse("term_exists", "A term with the name provided already exists with this parent.");
        // A category's count stays 0 here however many products use it, unlike WooCommerce, which
        // counts them.
        var category = new JsonObject { ["id"] = nextId, ["name"] = name, ["slug"] = slug, ["parent"] = parent, ["description"] = "", ["display"] = "default", ["count"] = 0 };
        Categories[nextId++] = category;
        return Results.Json(category, statusCode: 201);
    }

    public IResult UpdateCategory(int id, JsonObject body)
    {
        if (body["name"] != null)
            body["name"] = TermName(body);
        return Update(Categories, id, body);
    }

    public IResult AddAttribute(JsonObject body)
    {
        string name = (string)body["name"] ?? "";
        string slug = "pa_" + ((string)body["slug"] ?? string.Join("-", name.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries)));
        if (Attributes.Values.Any(a => (string)a["slug"] == slug))
            return Refuse("woocommerce_rest_cannot_create", "Slug \"" + slug + "\" is already in use. Change it, please.");
        var attribute = new JsonObject { ["id"] = nextId, ["name"] = name, ["slug"] = slug, ["type"] = (string)body["type"] ?? "select", ["order_by"] = (string)body["order_by"] ?? "menu_order", ["has_archives"] = false };
        Attributes[nextId++] = attribute;
        return Results.Json(attribute, statusCode: 201);
    }

    public IResult AddTerm(int attribute, JsonObject body)
    {
        if (!Attributes.ContainsKey(attribute))
            return Refuse("woocommerce_rest_taxonomy_invalid", "Resource does not exist.", 404);
        string name = TermName(body), slug = Slug(body);
        if (Terms.Values.Any(t => (int)t["attribute_id"] == attribute && ((string)t["name"] == name || (string)t["slug"] == slug)))
            return Refuse("term_exists", "A term with the name provided already exists in this taxonomy.");
        var term = new JsonObject { ["id"] = nextId, ["attribute_id"] = attribute, ["name"] = name, ["slug"] = slug, ["description"] = "", ["menu_order"] = 0, ["count"] = 0 };
        Terms[nextId++] = term;
        return Results.Json(term, statusCode: 201);
    }

    /// <summary>Orders come from a person or a test; the program itself never creates one.</summary>
    public IResult AddOrder(JsonObject body)
    {
        int id = nextId++;
        var order = new JsonObject
        {
            ["id"] = id, ["parent_id"] = 0, ["number"] = id.ToString(), ["order_key"] = "wc_order_" + id, ["created_via"] = "rest-api",
            ["status"] = "pending", ["date_created"] = DateTime.Now.ToString("s"), ["date_modified_gmt"] = DateTime.UtcNow.ToString("s"),
            ["customer_id"] = 0, ["customer_note"] = "", ["billing"] = new JsonObject(), ["line_items"] = new JsonArray(), ["shipping_lines"] = new JsonArray()
        };
        Merge(order, body);
        foreach (var list in new[] { "line_items", "shipping_lines" })
        {
            foreach (JsonObject line in order[list].AsArray())
                line["id"] ??= nextId++;
        }
        Orders[id] = order;
        return Results.Json(order, statusCode: 201);
    }
}
