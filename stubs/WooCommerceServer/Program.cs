// Stand-in for the shop (WordPress with WooCommerce): the v2 REST endpoints that the program's
// client calls, kept in memory, and the uploaded pictures, served from a folder. Settings:
// --urls http://127.0.0.1:PORT --key KEY --secret SECRET [--uploads FOLDER].
using System.Text;
using System.Text.Json.Nodes;

// Checks each request's credentials, serves uploaded pictures without any, and runs the handlers
// one request at a time under a lock on the single Shop.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var app = builder.Build();
string key = app.Configuration["key"] ?? "ck_valvirel";
string secret = app.Configuration["secret"] ?? "cs_valvirel";
var shop = new Shop();
const string api = "/wp-json/wc/v2/";

string uploads = app.Configuration["uploads"];
app.Use(async (context, next) =>
{
    var request = context.Request;
    // Pictures uploaded by FTP are public, as WordPress serves them.
    if (uploads != null && request.Path.StartsWithSegments("/wp-content/uploads", out var file))
    {
        string path = Path.Combine(Path.GetFullPath(uploads), Path.GetFileName(file.Value ?? ""));
        await (File.Exists(path) ? Results.File(path, "image/" + Path.GetExtension(path).TrimStart('.')) : Results.NotFound()).ExecuteAsync(context);
        return;
    }
    string auth = request.Headers.Authorization.ToString();
    bool allowed = auth.StartsWith("Basic ")
        ? Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6))) == key + ":" + secret
        : request.Query["consumer_key"] == key && request.Query["consumer_secret"] == secret;
    if (!allowed)
    {
        await Results.Json(Shop.Error("woocommerce_rest_cannot_view", "Sorry, you cannot list resources."), statusCode: 401).ExecuteAsync(context);
        return;
    }
    lock (shop)
        next(context).Wait();
});

async Task<JsonObject> Body(HttpRequest request) => (JsonObject)JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());

// Of WooCommerce's list filters only sku (and status for orders) is honoured here, and no list
// sends the X-WP-Total or X-WP-TotalPages headers that WordPress adds.
app.MapGet(api + "products", (HttpRequest r) => shop.Page(shop.Products.Values.Where(p => !r.Query.ContainsKey("sku") || (string)p["sku"] == r.Query["sku"]), r));
app.MapGet(api + "products/{id:int}", (int id) => shop.Found(shop.Products, id));
app.MapPost(api + "products", async (HttpRequest r) => shop.AddProduct(await Body(r)));
app.MapPut(api + "products/{id:int}", async (int id, HttpRequest r) => shop.UpdateProduct(id, await Body(r)));
app.MapGet(api + "products/{parent:int}/variations", (int parent, HttpRequest r) => shop.Page(shop.Variations.Values.Where(v => (int)v["parent_id"] == parent), r));
app.MapPost(api + "products/{parent:int}/variations", async (int parent, HttpRequest r) => shop.AddVariation(parent, await Body(r)));
app.MapPut(api + "products/{parent:int}/variations/{id:int}", async (int parent, int id, HttpRequest r) => shop.UpdateVariation(parent, id, await Body(r)));
app.MapGet(api + "products/categories", (HttpRequest r) => shop.Page(shop.Categories.Values, r));
app.MapPost(api + "products/categories", async (HttpRequest r) => shop.AddCategory(await Body(r)));
app.MapPut(api + "products/categories/{id:int}", async (int id, HttpRequest r) => shop.UpdateCategory(id, await Body(r)));
// Attributes are listed in full on every request: the shop takes no page or per_page for them.
app.MapGet(api + "products/attributes", () => Results.Json(new JsonArray(shop.Attributes.Values.Select(a => a.DeepClone()).ToArray())));
app.MapPost(api + "products/attributes", async (HttpRequest r) => shop.AddAttribute(await Body(r)));
app.MapGet(api + "products/attributes/{attribute:int}/terms", (int attribute, HttpRequest r) => shop.Page(shop.Terms.Values.Where(t => (int)t["attribute_id"] == attribute), r));
app.MapPost(api + "products/attributes/{attribute:int}/terms", async (int attribute, HttpRequest r) => shop.AddTerm(attribute, await Body(r)));
app.MapGet(api + "orders", (HttpRequest r) => shop.Page(shop.Orders.Values.Where(o => !r.Query.ContainsKey("status") || (string)o["status"] == r.Query["status"]), r));
app.MapGet(api + "orders/{id:int}", (int id) => shop.Found(shop.Orders, id));
app.MapPost(api + "orders", async (HttpRequest r) => shop.AddOrder(await Body(r)));
app.MapPut(api + "orders/{id:int}", async (int id, HttpRequest r) => shop.Update(shop.Orders, id, await Body(r)));
app.Run();
