/*
 * Drives the WooCommerce and WhatsApp services over HTTP against a WooCommerceStub server started
 * on a free local port. xUnit runs InitializeAsync before each test and DisposeAsync after it.
 * Every test therefore gets its own TestApp, stub and IntegrationSettings row, with both the store
 * and the WhatsApp gateway at the stub's BaseUrl. Tests link local products to store products by
 * putting the stub's numeric id, as text, in Product.ExternalId. They then read the stub's
 * Products, Requests and Messages to see what was sent.
 */
using System.Net;
using System.Net.Sockets;
using Welredex.Application.Interfaces;
using Welredex.Application.Services;
using Welredex.Domain.Entities;
using Welredex.Stubs;

namespace Welredex.Tests;

/// <summary>The WooCommerce and WhatsApp services against the stand-in store and gateway (stubs/WooCommerceStub).</summary>
public class IntegrationTests : IAsyncLifetime
{
    /// <summary>
    /// The credentials the stub accepts. Tests change the stored settings away from these to
    /// provoke a refusal.
    /// </summary>
    private const string Key = "ck_test", Secret = "cs_test", Token = "wa_test";

    private TestApp _app = null!;
    private WooCommerceStub _store = null!;
    private IntegrationSettings _settings = null!;

    public async Task InitializeAsync()
    {
        _app = await TestApp.StartAsync();
        // The stub needs a port before it starts, so FreePort picks one.
        _store = WooCommerceStub.Start(FreePort(), Key, Secret, Token);
        _settings = new IntegrationSettings
        {
            StoreUrl = _store.BaseUrl, ConsumerKey = Key, ConsumerSecret = Secret, IsEnabled = true, AutoSyncStock = true,
            WhatsAppApiUrl = _store.BaseUrl, WhatsAppToken = Token, IsWhatsAppEnabled = true
        };
        // Saved so the services find settings with both integrations enabled and auto-sync on.
        // Tests later edit this same instance and save again.
        await _app.UnitOfWork.Repository<IntegrationSettings>().AddAsync(_settings);
        await _app.UnitOfWork.SaveChangesAsync();
    }

    public async Task DisposeAsync()
    {
        await _store.DisposeAsync();
        await _app.DisposeAsync();
    }

    [Fact]
    public async Task Stock_changes_of_a_linked_product_reach_the_store_only_while_auto_sync_is_on()
    {
        var inventory = _app.Get<InventoryService>();
        var admin = await _app.AdminAsync();
        var online = _store.AddProduct("زيت", "OIL-1", "25", 10);
        var product = await _app.AddProductAsync("زيت", 10);
        product.ExternalId = online.Id.ToString();
        await _app.UnitOfWork.SaveChangesAsync();

        // InventoryService awaits the sync: the store has each change when the call returns.
        await inventory.AddStockAsync(product.Id, 5, InventoryTransactionType.Purchase, admin.Id);
        // The store's 10 plus 5 is 15, and after the reduction of 3 it is 12.
        Assert.Equal(15, StoreStock(online.Id));
        await inventory.ReduceStockAsync(product.Id, 3, InventoryTransactionType.Sale, admin.Id);
        Assert.Equal(12, StoreStock(online.Id));

        // With auto-sync off, local stock still drops to 10 but no PUT goes out. The store keeps
        // 12, and only the two earlier updates were ever sent.
        _settings.AutoSyncStock = false;
        await _app.UnitOfWork.SaveChangesAsync();
        await inventory.ReduceStockAsync(product.Id, 2, InventoryTransactionType.Sale, admin.Id);

        Assert.Equal(10, await _app.StockOfAsync(product.Id));
        Assert.Equal(12, StoreStock(online.Id));
        Assert.Equal(2, _store.Requests.Count(r => r.StartsWith("PUT ")));
    }

    [Fact]
    public async Task Pulling_adds_new_store_products_and_updates_linked_ones()
    {
        // A full first page: the products below come on the second.
        for (var i = 1; i <= 100; i++) _store.AddProduct($"صنف {i}", $"ITEM-{i}", "1", 1);
        var linkedOnline = _store.AddProduct("أرز بسمتي", "RICE-5", "42.5", 30);
        var newOnline = _store.AddProduct("عدس", "LENTIL-1", "9.75", 12);
        var linked = await _app.AddProductAsync("أرز", 4, price: 40);
        linked.ExternalId = linkedOnline.Id.ToString();
        // A null stock marks a store product that doesn't track stock. Pulling it must leave the
        // local stock of 6 untouched.
        var unmanagedOnline = _store.AddProduct("ملح", "SALT-1", "2", null);
        var unmanaged = await _app.AddProductAsync("ملح", 6, price: 2);
        unmanaged.ExternalId = unmanagedOnline.Id.ToString();
        await _app.UnitOfWork.SaveChangesAsync();

        var (pulled, updated) = await _app.Get<IIntegrationService>().PullProductsAsync();

        // The 100 fillers plus the lentils make 101 new products. Rice and salt are already
        // linked, so they are the 2 updated.
        Assert.Equal((101, 2), (pulled, updated));
        Assert.Equal(6, await _app.StockOfAsync(unmanaged.Id));
        var stored = await _app.UnitOfWork.Repository<Product>().GetByIdAsync(linked.Id);
        // The linked product takes the store's name, price and stock in place of its local ones.
        Assert.Equal(("أرز بسمتي", 42.5m, 30m), (stored!.NameAr, stored.Price, stored.StockQuantity));
        var newId = newOnline.Id.ToString();
        var added = (await _app.UnitOfWork.Repository<Product>().FindAsync(p => p.ExternalId == newId)).Single();
        Assert.Equal(("عدس", "LENTIL-1", 9.75m, 12m), (added.NameAr, added.Barcode, added.Price, added.StockQuantity));
    }

    [Fact]
    public async Task Pushing_creates_the_unlinked_products_in_the_store_and_links_them()
    {
        var online = _store.AddProduct("سكر", "SUGAR-1", "5", 50);
        var linked = await _app.AddProductAsync("سكر", 50, price: 5);
        linked.ExternalId = online.Id.ToString();
        var local = await _app.AddProductAsync("تمر", 8, price: 17.5m);
        local.Barcode = "DATES-1";
        await _app.UnitOfWork.SaveChangesAsync();

        // Only the unlinked product is pushed. The one that is already linked is left alone.
        var (pushed, errors) = await _app.Get<IIntegrationService>().PushProductsAsync();

        Assert.Equal((1, 0), (pushed, errors));
        var created = _store.Products.Single(p => p.Id != online.Id);
        // The store receives the price as the text 17.5 and the local stock of 8.
        Assert.Equal(new StubProduct(created.Id, "تمر", "DATES-1", "17.5", 8), created);
        var stored = await _app.UnitOfWork.Repository<Product>().GetByIdAsync(local.Id);
        // The new store id is written back into ExternalId, which links the product.
        Assert.Equal(created.Id.ToString(), stored!.ExternalId);
        Assert.Equal(online.Id.ToString(), linked.ExternalId);
    }

    [Fact]
    public async Task The_connection_test_passes_only_with_the_right_keys()
    {
        var woo = _app.Get<IIntegrationService>();
        Assert.True(await woo.TestConnectionAsync());

        // Only the secret is wrong. It is saved so the next call reads it.
        _settings.ConsumerSecret = "cs_wrong";
        await _app.UnitOfWork.SaveChangesAsync();
        Assert.False(await woo.TestConnectionAsync());
    }

    [Fact]
    public async Task A_WhatsApp_message_is_delivered_only_with_a_configured_url_and_the_right_token()
    {
        var whatsApp = _app.Get<IWhatsAppService>();

        Assert.True(await whatsApp.SendMessageAsync("0599000111", "فاتورتك جاهزة", _settings));
        // A wrong token, a missing URL and a missing token each return false instead of throwing.
        Assert.False(await whatsApp.SendMessageAsync("0599000111", "خطأ", new IntegrationSettings { WhatsAppApiUrl = _store.BaseUrl, WhatsAppToken = "wa_wrong" }));
        Assert.False(await whatsApp.SendMessageAsync("0599000111", "خطأ", new IntegrationSettings { WhatsAppToken = Token }));
        Assert.False(await whatsApp.SendMessageAsync("0599000111", "خطأ", new IntegrationSettings { WhatsAppApiUrl = _store.BaseUrl }));

        // Only the first message reached the stub.
        Assert.Equal(new[] { new StubMessage("0599000111", "فاتورتك جاهزة") }, _store.Messages);
    }

    /// <summary>
    /// Returns null when the store product doesn't track stock.
    /// </summary>
    private decimal? StoreStock(int id) => _store.Products.Single(p => p.Id == id).StockQuantity;

    /// <summary>
    /// Binding port 0 lets the OS choose an unused port. The port is read and then freed for the
    /// stub.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }
}
