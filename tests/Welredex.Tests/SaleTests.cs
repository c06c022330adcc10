/*
 * Runs SaleService through sales, returns and voids against a fresh TestApp. It checks the stock,
 * inventory transactions, drawer entries, customer debt and audit log each step leaves. Sales are
 * built with TestApp.SaleOf and processed through ProcessSaleAsync before any return or void,
 * because a return points at the saved sale item ids. Refusals arrive as a plain Exception, which
 * Assert.ThrowsAsync<Exception> matches only by its exact type.
 */
using Microsoft.Extensions.DependencyInjection;
using Welredex.Application.Services;
using Welredex.Domain.Entities;
using Welredex.Domain.Enums;
using Welredex.Domain.Interfaces;

namespace Welredex.Tests;

public class SaleTests
{
    [Fact]
    public async Task A_cash_sale_takes_stock_out_and_goes_into_the_open_drawer()
    {
        await using var app = await TestApp.StartAsync();
        var admin = await app.AdminAsync();
        var product = await app.AddProductAsync("عصير", 10, price: 5);
        // A drawer session must be open for the cash to land in it.
        var session = await app.Get<DrawerService>().OpenSessionAsync(admin.Id, 50);
        var sale = TestApp.SaleOf(admin.Id, product, 3, paid: 15);

        await app.Get<SaleService>().ProcessSaleAsync(sale);

        // Stock of 10 less the 3 sold leaves 7. The stock-out is recorded as −3 with the invoice
        // number the service set.
        Assert.Equal(7, await app.StockOfAsync(product.Id));
        var saved = (await app.UnitOfWork.Repository<Sale>().FindWithIncludesAsync(s => s.Id == sale.Id, "Items", "Payments")).Single();
        Assert.Equal((1, 1), (saved.Items.Count, saved.Payments.Count));
        var stockOut = (await app.UnitOfWork.Repository<InventoryTransaction>().FindAsync(t => t.ProductId == product.Id)).Single();
        Assert.Equal((-3m, InventoryTransactionType.Sale, sale.InvoiceNumber), (stockOut.Quantity, stockOut.Type, stockOut.Reference));
        var drawer = await app.Get<DrawerService>().GetTransactionsAsync(session.Id);
        // The drawer receives the amount paid, which is 15.
        Assert.Equal(15, drawer.Single(t => t.Type == DrawerTransactionType.Sale).Amount);
    }

    [Fact]
    public async Task A_service_sold_with_a_stocked_product_moves_only_the_stocked_products_stock()
    {
        await using var app = await TestApp.StartAsync();
        var admin = await app.AdminAsync();
        var stocked = await app.AddProductAsync("صابون", 10, price: 5);
        // A product of the Service type carries no stock.
        var service = await app.AddAsync(new Product { NameAr = "توصيل", Type = ProductType.Service });
        var sale = TestApp.SaleOf(admin.Id, stocked, 2, paid: 25);
        sale.Items.Add(new SaleItem { ProductId = service.Id, Quantity = 1, UnitPrice = 15, Total = 15 });

        await app.Get<SaleService>().ProcessSaleAsync(sale);

        // Only the stocked product moves, from 10 to 8, and only it gets an inventory transaction.
        // The service line is still saved as the second item.
        Assert.Equal((8m, 0m), (await app.StockOfAsync(stocked.Id), await app.StockOfAsync(service.Id)));
        Assert.Equal(stocked.Id, (await app.UnitOfWork.Repository<InventoryTransaction>().GetAllAsync()).Single().ProductId);
        Assert.Equal(2, (await app.UnitOfWork.Repository<SaleItem>().FindAsync(i => i.SaleId == sale.Id)).Count());
    }

    [Fact]
    public async Task A_debt_sale_adds_the_unpaid_part_to_the_customer()
    {
        await using var app = await TestApp.StartAsync();
        var admin = await app.AdminAsync();
        var product = await app.AddProductAsync("أرز", 10, price: 20);
        var customer = await app.AddAsync(new Customer { Name = "أبو أحمد" });

        // Two at 20 comes to 40 and 15 is paid, so 25 goes onto the customer's debt.
        await app.Get<SaleService>().ProcessSaleAsync(TestApp.SaleOf(admin.Id, product, 2, paid: 15, customer));

        Assert.Equal(25, (await app.UnitOfWork.Repository<Customer>().GetByIdAsync(customer.Id))!.CurrentDebt);
    }

    [Fact]
    public async Task A_sale_refused_for_stock_leaves_nothing_behind()
    {
        await using var app = await TestApp.StartAsync();
        var admin = await app.AdminAsync();
        var plenty = await app.AddProductAsync("ماء", 5);
        var scarce = await app.AddProductAsync("زيت", 1);
        // Reuses an existing customer if there is one, loaded with its Sales, and adds one
        // otherwise.
        var customer = (await app.UnitOfWork.Repository<Customer>().GetWithIncludesAsync("Sales")).SingleOrDefault()
            ?? await app.AddAsync(new Customer { Name = "زبون" });
        var sale = TestApp.SaleOf(admin.Id, plenty, 2, paid: 0, customer);
        // The first line could be met, but this one asks for 3 of a product that has 1, so the
        // whole sale must fail.
        sale.Items.Add(new SaleItem { ProductId = scarce.Id, Quantity = 3, UnitPrice = 10, Total = 30 });

        await Assert.ThrowsAsync<Exception>(() => app.Get<SaleService>().ProcessSaleAsync(sale));
        // A save after the failure must not write anything the failed sale left tracked.
        await app.UnitOfWork.SaveChangesAsync();

        // What the next screen reads through the same unit of work, and what the database holds.
        using var scope = app.Services.CreateScope();
        // Checked through the test's own unit of work and through a fresh scope's, so that neither
        // tracked nor stored state holds any part of the sale.
        foreach (var unitOfWork in new[] { app.UnitOfWork, scope.ServiceProvider.GetRequiredService<IUnitOfWork>() })
        {
            Assert.Empty(await unitOfWork.Repository<Sale>().GetAllAsync());
            Assert.Empty(await unitOfWork.Repository<InventoryTransaction>().GetAllAsync());
            Assert.Equal(5, (await unitOfWork.Repository<Product>().GetByIdAsync(plenty.Id))!.StockQuantity);
            Assert.Equal(0, (await unitOfWork.Repository<Customer>().GetByIdAsync(customer.Id))!.CurrentDebt);
        }
    }

    [Fact]
    public async Task A_voided_sale_puts_back_what_was_not_returned_clears_the_debt_and_is_logged()
    {
        await using var app = await TestApp.StartAsync();
        var identity = app.Get<IdentityService>();
        // LogActionAsync takes no user id, yet its entry must carry the logged-in user's id, so a
        // login is needed first.
        await identity.LoginAsync("admin", "admin123");
        var product = await app.AddProductAsync("قهوة", 10, price: 10);
        var customer = await app.AddAsync(new Customer { Name = "سامي" });
        var sale = TestApp.SaleOf(identity.CurrentUser!.Id, product, 4, paid: 10, customer);
        var saleService = app.Get<SaleService>();
        await saleService.ProcessSaleAsync(sale);
        SaleReturn ReturnOfOne(string number) => new()
        {
            SaleId = sale.Id, ReturnNumber = number, ReturnDate = DateTime.UtcNow, TotalAmount = 10, UserId = identity.CurrentUser.Id,
            Items = { new SaleReturnItem { SaleItemId = sale.Items.Single().Id, ProductId = product.Id, Quantity = 1, UnitPrice = 10 } }
        };
        // The sale took stock from 10 to 6 and this return brings it to 7. The debt is 4 × 10 − 10
        // = 30.
        await saleService.ReturnSaleAsync(ReturnOfOne("RET-1"));

        // Voiding puts back only the 3 that weren't returned, which brings stock to 10, and clears
        // the debt to 0.
        await saleService.VoidSaleAsync(sale.Id, identity.CurrentUser.Id, "خطأ");
        var invoice = (await app.UnitOfWork.Repository<Sale>().GetWithIncludesAsync("Items.Product")).Single(s => s.Id == sale.Id);
        // The invoice is loaded with Items.Product so the logged object holds its lines. NewValues
        // must contain the invoice number.
        await app.Get<AuditService>().LogActionAsync("VoidSale", "Sale", sale.Id.ToString(), null, invoice);

        Assert.True(invoice.IsVoided);
        Assert.Equal(10, await app.StockOfAsync(product.Id));
        Assert.Equal(0, (await app.UnitOfWork.Repository<Customer>().GetByIdAsync(customer.Id))!.CurrentDebt);
        // A voided sale can't be voided again or returned, and the refused return changes no
        // stock.
        await Assert.ThrowsAsync<Exception>(() => saleService.VoidSaleAsync(sale.Id, identity.CurrentUser.Id, "مرة ثانية"));
        var returnAfterVoid = await Assert.ThrowsAsync<Exception>(() => saleService.ReturnSaleAsync(ReturnOfOne("RET-2")));
        Assert.Equal("لا يمكن إرجاع فاتورة ملغاة", returnAfterVoid.Message);
        Assert.Equal(10, await app.StockOfAsync(product.Id));
        var log = (await app.UnitOfWork.Repository<AuditLog>().GetAllAsync()).Single();
        Assert.Equal(("VoidSale", identity.CurrentUser.Id), (log.Action, log.UserId));
        Assert.Contains(sale.InvoiceNumber, log.NewValues);
    }

    [Fact]
    public async Task A_partial_return_puts_stock_back_and_is_recorded_as_a_negative_sale()
    {
        await using var app = await TestApp.StartAsync();
        var admin = await app.AdminAsync();
        // Cost 5 and sale price 8.
        var product = await app.AddProductAsync("شاي", 10, price: 8, cost: 5);
        var sale = TestApp.SaleOf(admin.Id, product, 3, paid: 24);
        var saleService = app.Get<SaleService>();
        await saleService.ProcessSaleAsync(sale);
        SaleReturn ReturnOf(decimal quantity) => new()
        {
            SaleId = sale.Id, ReturnNumber = $"RET-{quantity}", ReturnDate = DateTime.UtcNow, TotalAmount = quantity * 8, UserId = admin.Id,
            Items = { new SaleReturnItem { SaleItemId = sale.Items.Single().Id, ProductId = product.Id, Quantity = quantity, UnitPrice = 8, CostPrice = 5 } }
        };

        await saleService.ReturnSaleAsync(ReturnOf(1));
        // Of the 3 sold, 1 is already back, so only 2 remain returnable and returning 3 is
        // refused.
        await Assert.ThrowsAsync<Exception>(() => saleService.ReturnSaleAsync(ReturnOf(3)));

        // 10 − 3 + 1 = 8.
        Assert.Equal(8, await app.StockOfAsync(product.Id));
        Assert.Equal(1, (await app.UnitOfWork.Repository<SaleItem>().GetByIdAsync(sale.Items.Single().Id))!.ReturnedQuantity);
        // The refund is stored as a Sale whose invoice number is the return number, with a
        // negative amount and quantity of −8 and −1.
        var refund = (await app.UnitOfWork.Repository<Sale>().FindWithIncludesAsync(s => s.InvoiceNumber == "RET-1", "Items")).Single();
        Assert.Equal((-8m, -1m), (refund.FinalAmount, refund.Items.Single().Quantity));
        // The refused return saved no SaleReturn.
        Assert.Single(await app.UnitOfWork.Repository<SaleReturn>().GetAllAsync());
    }
}
