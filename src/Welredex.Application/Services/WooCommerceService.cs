/*
 * Links the local catalog to a WooCommerce store through its REST API, using the store URL, keys
 * and switches from the first stored IntegrationSettings row. Each public operation loads those
 * settings first and returns false, zeros or nothing when they are missing or disabled.
 * CreateRequest builds every request, so URL shape and authentication live in one place. Pull and
 * push change Product rows through the shared unit of work and commit with one SaveChangesAsync at
 * the end, and ExternalId is what ties a local product to its store product in both directions.
 */
using Welredex.Application.Interfaces;
using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;
using System.Globalization;
using System.Net.Http.Json;
using Serilog;

namespace Welredex.Application.Services;

public class WooCommerceService : IIntegrationService
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly HttpClient _httpClient;

    public WooCommerceService(IUnitOfWork unitOfWork, HttpClient httpClient)
    {
        _unitOfWork = unitOfWork;
        _httpClient = httpClient;
    }

    /// <summary>
    /// Takes whichever settings row comes first; the null-forgiving mark hides that the result is
    /// null when no row exists, which is why every caller checks for null.
    /// </summary>
    private async Task<IntegrationSettings> GetSettingsAsync()
    {
        var all = await _unitOfWork.Repository<IntegrationSettings>().GetAllAsync();
        return all.FirstOrDefault()!;
    }

    /// <summary>
    /// Joins store URL and endpoint under the wc/v3 path with exactly one slash, so a URL ending in
    /// '/' and an endpoint starting with '/' do not double it. Credentials go as Basic auth
    /// (key:secret, ASCII, Base64), and a body, when given, as UTF-8 JSON; the caller disposes the
    /// message.
    /// </summary>
    private HttpRequestMessage CreateRequest(HttpMethod method, string endpoint, IntegrationSettings settings, object? body = null)
    {
        var baseUrl = settings.StoreUrl.TrimEnd('/');
        var fullUrl = $"{baseUrl}/wp-json/wc/v3/{endpoint.TrimStart('/')}";

        var request = new HttpRequestMessage(method, fullUrl);
        var authBytes = System.Text.Encoding.ASCII.GetBytes($"{settings.ConsumerKey}:{settings.ConsumerSecret}");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
            "Basic",
            Convert.ToBase64String(authBytes)
        );

        if (body is not null)
        {
            request.Content = new StringContent(
                System.Text.Json.JsonSerializer.Serialize(body),
                System.Text.Encoding.UTF8,
                "application/json"
            );
        }

        return request;
    }

    /// <summary>
    /// Every failure means "not connected": missing or disabled settings, a non-success status or
    /// any exception all yield false.
    /// </summary>
    public async Task<bool> TestConnectionAsync()
    {
        var settings = await GetSettingsAsync();
        if (settings is null || !settings.IsEnabled) return false;

        try
        {
            using var request = CreateRequest(HttpMethod.Get, "system_status", settings);
            var response = await _httpClient.SendAsync(request);
            return response.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public async Task SyncProductsAsync()
    {
        await Task.CompletedTask;
    }

    public async Task UpdateStockAsync(Product product)
    {
        var settings = await GetSettingsAsync();
        // Only runs when the integration and automatic stock sync are both on and the product is
        // already linked through ExternalId; otherwise it returns silently.
        if (settings is null || !settings.IsEnabled || !settings.AutoSyncStock || string.IsNullOrEmpty(product.ExternalId))
            return;

        try
        {
            var body = new { stock_quantity = product.StockQuantity };
            using var request = CreateRequest(HttpMethod.Put, $"products/{product.ExternalId}", settings, body);
            var response = await _httpClient.SendAsync(request);
            // Rejections and exceptions are logged, never thrown to the caller.
            if (!response.IsSuccessStatusCode)
                Log.Error("WooCommerce refused the stock update for product {ProductId}: {StatusCode}", product.Id, response.StatusCode);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error syncing stock to WooCommerce for product {ProductId}", product.Id);
        }
    }

    public async Task SyncOrdersAsync()
    {
        await Task.CompletedTask;
    }

    // --- WooCommerce Response DTOs ---

    private class WcProduct
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Sku { get; set; } = string.Empty;
        /// <summary>
        /// Kept as text and parsed with the invariant culture on pull, so "12.50" reads as 12.50
        /// whatever the local culture.
        /// </summary>
        public string Price { get; set; } = "0";
        /// <summary>
        /// Nullable so a missing stock value still deserializes; null keeps local stock on update
        /// and becomes 0 on insert.
        /// </summary>
        public double? Stock_Quantity { get; set; }
    }

    // --- Bidirectional Sync ---

    /// <summary>
    /// Pull: Import products from WooCommerce into the local catalog.
    /// Uses ExternalId to match existing local products — no duplicates.
    /// </summary>
    public async Task<(int Pulled, int Updated)> PullProductsAsync()
    {
        var settings = await GetSettingsAsync();
        if (settings is null || !settings.IsEnabled) return (0, 0);

        try
        {
            // The store gives at most 100 products a page: read the pages until a short one.
            var wcProducts = new List<WcProduct>();
            // With 250 store products the pages hold 100, 100 and 50, so the loop stops after the
            // third request; with exactly 200 the third page is empty and ends it.
            for (var page = 1; ; page++)
            {
                using var request = CreateRequest(HttpMethod.Get, $"products?per_page=100&page={page}", settings);
                var response = await _httpClient.SendAsync(request);
                // A failed page or a null body abandons the whole pull with no local change, since
                // nothing is saved until every page is read.
                if (!response.IsSuccessStatusCode) return (0, 0);

                var content = await response.Content.ReadAsStringAsync();
                var pageProducts = System.Text.Json.JsonSerializer.Deserialize<List<WcProduct>>(content,
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (pageProducts is null) return (0, 0);
                wcProducts.AddRange(pageProducts);
                if (pageProducts.Count < 100) break;
            }

            int pulled = 0, updated = 0;

            foreach (var wcP in wcProducts)
            {
                // Matches on the store id as text: a local product with ExternalId "42" receives
                // store product 42's data.
                var existing = (await _unitOfWork.Repository<Product>()
                    .FindAsync(p => p.ExternalId == wcP.Id.ToString())).FirstOrDefault();

                if (existing != null)
                {
                    existing.NameAr = wcP.Name;
                    // An unparsable price keeps the local price instead of zeroing it.
                    existing.Price = decimal.TryParse(wcP.Price, NumberStyles.Number, CultureInfo.InvariantCulture, out var p) ? p : existing.Price;
                    existing.StockQuantity = (decimal?)wcP.Stock_Quantity ?? existing.StockQuantity;
                    _unitOfWork.Repository<Product>().Update(existing);
                    updated++;
                }
                else
                {
                    // The store id stored as ExternalId lets the next pull update this product
                    // instead of inserting it again; the SKU becomes the barcode, and an
                    // unparsable price becomes 0.
                    var newProduct = new Product
                    {
                        NameAr = wcP.Name,
                        Price = decimal.TryParse(wcP.Price, NumberStyles.Number, CultureInfo.InvariantCulture, out var p) ? p : 0,
                        Barcode = wcP.Sku,
                        ExternalId = wcP.Id.ToString(),
                        StockQuantity = (decimal)(wcP.Stock_Quantity ?? 0),
                        LastSyncDate = DateTime.Now
                    };
                    await _unitOfWork.Repository<Product>().AddAsync(newProduct);
                    pulled++;
                }
            }

            // One save commits all inserts and updates together; if anything in the try throws, it
            // is logged and (0, 0) returned.
            await _unitOfWork.SaveChangesAsync();
            return (pulled, updated);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error pulling products from WooCommerce");
            return (0, 0);
        }
    }

    /// <summary>
    /// Push: Send locally-added products to WooCommerce.
    /// Only pushes products that have no ExternalId (locally created).
    /// </summary>
    public async Task<(int Pushed, int Errors)> PushProductsAsync()
    {
        var settings = await GetSettingsAsync();
        if (settings is null || !settings.IsEnabled) return (0, 0);

        // Products with null or empty ExternalId are those the store has not seen; once pushed
        // they gain an id and drop out of this set.
        var unlinked = await _unitOfWork.Repository<Product>()
            .FindAsync(p => string.IsNullOrEmpty(p.ExternalId));

        int pushed = 0, errors = 0;

        foreach (var product in unlinked)
        {
            try
            {
                var body = new
                {
                    name = product.NameAr,
                    type = "simple",
                    regular_price = product.Price.ToString(CultureInfo.InvariantCulture),
                    sku = product.Barcode,
                    manage_stock = true,
                    stock_quantity = product.StockQuantity
                };

                using var request = CreateRequest(HttpMethod.Post, "products", settings, body);
                var response = await _httpClient.SendAsync(request);

                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    var created = System.Text.Json.JsonSerializer.Deserialize<WcProduct>(content,
                        new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    // A successful reply that deserializes to null counts as neither pushed nor an
                    // error.
                    if (created != null)
                    {
                        product.ExternalId = created.Id.ToString();
                        product.LastSyncDate = DateTime.Now;
                        _unitOfWork.Repository<Product>().Update(product);
                        pushed++;
                    }
                }
                else { errors++; }
            }
            catch { errors++; }
        }

        // All new links are saved together here; unlike the per-product calls, exceptions from the
        // query above or this save are not caught and reach the caller.
        await _unitOfWork.SaveChangesAsync();
        return (pushed, errors);
    }
}
