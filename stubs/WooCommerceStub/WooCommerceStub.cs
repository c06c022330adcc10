// Stand-in for the WooCommerce store REST API and the WhatsApp gateway, for development and tests:
// not the real servers. It answers, on 127.0.0.1, only the calls WooCommerceService and
// WhatsAppService make, from a product list and a message list kept in memory.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Welredex.Stubs;

/// <summary>A product as the store holds it; prices are strings, as WooCommerce gives them.</summary>
public sealed record StubProduct(int Id, string Name, string Sku, string RegularPrice, decimal? StockQuantity)
{
    /// <summary>
    /// Price always equals RegularPrice in this stub, while in WooCommerce price is the current
    /// price and differs from regular_price while a sale price is active.
    /// </summary>
    public string Price => RegularPrice;
}

/// <summary>A message the WhatsApp gateway accepted.</summary>
public sealed record StubMessage(string Phone, string Text);

public sealed class WooCommerceStub : IAsyncDisposable
{
    private const string StorePath = "/wp-json/wc/v3/";
    private const int MaxPerPage = 100;

    private static readonly JsonSerializerOptions _json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly HttpListener _listener = new();
    private readonly string _credentials;
    private readonly string _token;
    private readonly object _gate = new();
    private readonly SortedDictionary<int, StubProduct> _products = new();
    private readonly List<StubMessage> _messages = new();
    private readonly List<string> _requests = new();
    private int _nextId = 1;
    private Task _loop = Task.CompletedTask;

    private WooCommerceStub(int port, string key, string secret, string token)
    {
        BaseUrl = $"http://127.0.0.1:{port}";
        _credentials = $"{key}:{secret}";
        _token = token;
        _listener.Prefixes.Add(BaseUrl + "/");
    }

    public string BaseUrl { get; }

    public IReadOnlyList<StubProduct> Products { get { lock (_gate) return _products.Values.ToList(); } }

    public IReadOnlyList<StubMessage> Messages { get { lock (_gate) return _messages.ToList(); } }

    /// <summary>Every request received, as "METHOD /path", in order.</summary>
    public IReadOnlyList<string> Requests { get { lock (_gate) return _requests.ToList(); } }

    public static WooCommerceStub Start(int port, string key, string secret, string token)
    {
        var stub = new WooCommerceStub(port, key, secret, token);
        stub._listener.Start();
        stub._loop = stub.ListenAsync();
        return stub;
    }

    /// <summary>Puts a product in the store, as its owner would in the WordPress admin.</summary>
    public StubProduct AddProduct(string name, string sku, string regularPrice, decimal? stockQuantity)
    {
        lock (_gate)
        {
            var product = new StubProduct(_nextId++, name, sku, regularPrice, stockQuantity);
            _products[product.Id] = product;
            return product;
        }
    }

    public async ValueTask DisposeAsync()
    {
        _listener.Stop();
        _listener.Close();
        await _loop;
    }

    private async Task ListenAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => AnswerAsync(context));
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var method = request.HttpMethod;
        var path = request.Url!.AbsolutePath;
        lock (_gate) _requests.Add($"{method} {path}");
        (int Status, object Body) answer;
        try
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            var text = await reader.ReadToEndAsync();
            var body = text.Length == 0 ? null : JsonNode.Parse(text) as JsonObject;
            answer = path == "/messages/chat" && method == "POST" ? ReceiveMessage(body)
                : !path.StartsWith(StorePath) ? Error(404, "rest_no_route", "No route was found matching the URL and request method.")
                : !Authorized(request) ? Error(401, "woocommerce_rest_authentication_error", "Consumer key or secret is invalid.")
                : AnswerStore(method, path[StorePath.Length..].TrimEnd('/'), request.QueryString["per_page"], request.QueryString["page"], body);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        {
            answer = Error(400, "rest_invalid_param", e.Message);
        }
        catch (Exception e)
        {
            answer = Error(500, "internal_error", e.Message);
        }

        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(answer.Body, _json);
            context.Response.StatusCode = answer.Status;
            context.Response.ContentType = "application/json; charset=UTF-8";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
        catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or IOException)
        {
            // The caller went away or the stub is stopping.
        }
    }

    /// <summary>
    /// This stub accepts only an HTTP Basic Authorization header, while WooCommerce also accepts
    /// consumer_key and consumer_secret as query-string parameters over HTTPS.
    /// </summary>
    private bool Authorized(HttpListenerRequest request)
    {
        var header = request.Headers["Authorization"];
        if (header is null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return false;
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())) == _credentials; }
        catch (FormatException) { return false; }
    }

    private (int, object) AnswerStore(string method, string route, string? perPage, string? page, JsonObject? body)
    {
        var segments = route.Split('/');
        int? id = segments is ["products", var s] && int.TryParse(s, out var parsed) ? parsed : null;
        lock (_gate)
        {
            switch (method, route)
            {
                case ("GET", "system_status"):
                    return (200, new { environment = new { site_url = BaseUrl, version = "stand-in" }, product_count = _products.Count });
                case ("GET", "products"):
                    var count = perPage is null ? 10 : int.TryParse(perPage, out var n) ? n : 0;
                    if (count is < 1 or > MaxPerPage)
                        return Error(400, "rest_invalid_param", $"Invalid parameter(s): per_page must be between 1 and {MaxPerPage}.");
                    var number = page is null ? 1 : int.TryParse(page, out var p) ? p : 0;
                    if (number < 1)
                        return Error(400, "rest_invalid_param", "Invalid parameter(s): page must be at least 1.");
                    // The list carries no X-WP-Total or X-WP-TotalPages headers, which WooCommerce
                    // sends with paged lists, so callers can tell the last page only by its size.
                    return (200, _products.Values.Skip((number - 1) * count).Take(count).ToList());
                case ("POST", "products"):
                    // A SKU that another product already uses is accepted here, while WooCommerce
                    // refuses to create the product.
                    var created = Apply(new StubProduct(_nextId, "", "", "", null), body);
                    _products[_nextId++] = created;
                    return (201, created);
            }
            // This stub updates products only through PUT, while WooCommerce also takes POST and
            // PATCH on a single product's route.
            if (method != "PUT" || id is null) return Error(404, "rest_no_route", "No route was found matching the URL and request method.");
            if (!_products.TryGetValue(id.Value, out var product))
                return Error(404, "woocommerce_rest_product_invalid_id", "Invalid ID.");
            return (200, _products[product.Id] = Apply(product, body));
        }
    }

    // Takes the fields the request sends; prices and the sku are strings, as in WooCommerce's schema.
    private static StubProduct Apply(StubProduct product, JsonObject? body)
    {
        if (body is null) return product;
        if (body["name"] is JsonNode name) product = product with { Name = name.GetValue<string>() };
        if (body["sku"] is JsonNode sku) product = product with { Sku = sku.GetValue<string>() };
        if (body["regular_price"] is JsonNode price) product = product with { RegularPrice = price.GetValue<string>() };
        if (body.ContainsKey("stock_quantity"))
            product = product with { StockQuantity = body["stock_quantity"]?.GetValue<decimal>() };
        return product;
    }

    private (int, object) ReceiveMessage(JsonObject? body)
    {
        if (body?["key"]?.GetValue<string>() != _token)
            return (401, new { status = "error", message = "Invalid key" });
        var phone = body["phone"]?.GetValue<string>();
        var text = body["text"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(phone) || text is null)
            return (400, new { status = "error", message = "phone and text are required" });
        lock (_gate)
        {
            _messages.Add(new StubMessage(phone, text));
            return (200, new { status = "sent", id = _messages.Count });
        }
    }

    private static (int, object) Error(int status, string code, string message) =>
        (status, new { code, message, data = new { status } });
}
