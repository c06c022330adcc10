using Welredex.Application.Services;
using Welredex.Domain.Entities;
using Welredex.Domain.Enums;

namespace Welredex.Tests;

public class InventoryTests
{
    [Fact]
    public async Task Stock_goes_in_and_out_and_a_packing_unit_moves_its_base_product()
    {
        await using var app = await TestApp.StartAsync();
        var inventory = app.Get<InventoryService>();
        var admin = await app.AdminAsync();
        var pieces = await app.AddProductAsync("علبة", 100);
        var carton = await app.AddProductAsync("كرتونة علب", 0);
        carton.BaseProductId = pieces.Id;
        carton.PiecesPerUnit = 12;
        await app.UnitOfWork.SaveChangesAsync();

        await inventory.AddStockAsync(pieces.Id, 5, InventoryTransactionType.CorrectionIn, admin.Id);
        await inventory.ReduceStockAsync(pieces.Id, 3, InventoryTransactionType.CorrectionOut, admin.Id);
        Assert.Equal(102, await app.StockOfAsync(pieces.Id));

        await inventory.AddStockAsync(carton.Id, 2, InventoryTransactionType.Purchase, admin.Id);
        await inventory.ReduceStockAsync(carton.Id, 1, InventoryTransactionType.Sale, admin.Id);
        Assert.Equal(114, await app.StockOfAsync(pieces.Id));
        Assert.Equal(0, await app.StockOfAsync(carton.Id));

        var history = await inventory.GetProductHistoryAsync(pieces.Id);
        Assert.Equal(new[] { 5m, -3m, 24m, -12m }, history.OrderBy(t => t.CreatedAt).Select(t => t.Quantity));
    }

    [Fact]
    public async Task Taking_out_more_than_in_stock_is_refused_unless_negative_sales_are_allowed()
    {
        await using var app = await TestApp.StartAsync();
        var inventory = app.Get<InventoryService>();
        var admin = await app.AdminAsync();
        var product = await app.AddProductAsync("سكر", 2);

        var refused = await Assert.ThrowsAsync<Exception>(() => inventory.ReduceStockAsync(product.Id, 3, InventoryTransactionType.Sale, admin.Id));
        Assert.Equal("الكمية المتوفرة غير كافية", refused.Message);
        Assert.Equal(2, await app.StockOfAsync(product.Id));

        await app.Get<SettingsService>().SetSettingAsync("AllowNegativeSale", "true");
        await inventory.ReduceStockAsync(product.Id, 3, InventoryTransactionType.Sale, admin.Id);
        Assert.Equal(-1, await app.StockOfAsync(product.Id));
    }

    [Fact]
    public async Task A_manufactured_product_takes_its_components_out()
    {
        await using var app = await TestApp.StartAsync();
        var admin = await app.AdminAsync();
        var flour = await app.AddProductAsync("طحين", 20);
        var sugar = await app.AddProductAsync("سكر", 10);
        var cake = await app.AddProductAsync("كعكة", 0);
        cake.Type = ProductType.Manufactured;
        cake.Components.Add(new ProductComponent { MainProductId = cake.Id, ComponentProductId = flour.Id, Quantity = 2 });
        cake.Components.Add(new ProductComponent { MainProductId = cake.Id, ComponentProductId = sugar.Id, Quantity = 1 });
        await app.UnitOfWork.SaveChangesAsync();

        await app.Get<InventoryService>().ReduceStockAsync(cake.Id, 3, InventoryTransactionType.Sale, admin.Id);

        Assert.Equal(14, await app.StockOfAsync(flour.Id));
        Assert.Equal(7, await app.StockOfAsync(sugar.Id));
        Assert.Equal(0, await app.StockOfAsync(cake.Id));
    }

    [Fact]
    public async Task Stocktaking_sets_stock_to_the_counted_quantity_once()
    {
        await using var app = await TestApp.StartAsync();
        var stocktaking = app.Get<StocktakingService>();
        var admin = await app.AdminAsync();
        var counted = await app.AddProductAsync("أرز", 10);
        var unchanged = await app.AddProductAsync("عدس", 4);

        var audit = await stocktaking.StartAuditAsync("جرد");
        Assert.Equal(InventoryAuditStatus.Draft, audit.Status);
        audit.Items.Single(i => i.ProductId == counted.Id).PhysicalQuantity = 7;
        await stocktaking.CommitAuditAsync(audit.Id, admin.Id);

        Assert.Equal(7, await app.StockOfAsync(counted.Id));
        Assert.Equal(4, await app.StockOfAsync(unchanged.Id));
        var committed = await app.UnitOfWork.Repository<InventoryAudit>().GetByIdAsync(audit.Id);
        Assert.Equal(InventoryAuditStatus.Completed, committed!.Status);

        await Assert.ThrowsAsync<Exception>(() => stocktaking.CommitAuditAsync(audit.Id, admin.Id));
        Assert.Equal(7, await app.StockOfAsync(counted.Id));
    }
}
