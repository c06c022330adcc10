/*
 * Runs the back-office services (purchases, expenses, cash drawer sessions and cheques) against a
 * fresh TestApp in each test and checks what each one leaves in the repositories. Each test
 * resolves its service through app.Get and calls it. It then reads the stored entities back
 * through app.UnitOfWork instead of trusting the objects it passed in. Refusals are expected as a
 * plain Exception, because Assert.ThrowsAsync<Exception> passes only for that exact type and not
 * for a subclass.
 */
using Welredex.Application.Services;
using Welredex.Domain.Entities;

namespace Welredex.Tests;

public class BackOfficeTests
{
    [Fact]
    public async Task A_purchase_puts_stock_in_and_owes_the_supplier_the_unpaid_part()
    {
        await using var app = await TestApp.StartAsync();
        var admin = await app.AdminAsync();
        var product = await app.AddProductAsync("دقيق", 4);
        var supplier = await app.AddAsync(new Supplier { Name = "مورد الشمال" });
        var purchase = new Purchase
        {
            ReferenceNumber = "PUR-1", PurchaseDate = DateTime.Now, SupplierId = supplier.Id, UserId = admin.Id, TotalAmount = 100, PaidAmount = 60,
            Items = { new PurchaseItem { ProductId = product.Id, Quantity = 20, UnitCost = 5 } }
        };

        // AddProductAsync gave the product a stock of 4, and buying 20 brings it to 24. The
        // supplier is owed TotalAmount 100 less PaidAmount 60, so its Balance is 40.
        await app.Get<PurchaseService>().ProcessPurchaseAsync(purchase);

        Assert.Equal(24, await app.StockOfAsync(product.Id));
        Assert.Equal(40, (await app.UnitOfWork.Repository<Supplier>().GetByIdAsync(supplier.Id))!.Balance);
        // Single() also shows that adding the product wrote no inventory transaction of its own.
        // Only the purchase recorded one, and it carries the supplier and the reference number.
        var stockIn = (await app.UnitOfWork.Repository<InventoryTransaction>().GetAllAsync()).Single();
        Assert.Equal((20m, InventoryTransactionType.Purchase, (Guid?)supplier.Id, "PUR-1"), (stockIn.Quantity, stockIn.Type, stockIn.SupplierId, stockIn.Reference));
    }

    [Fact]
    public async Task An_expense_is_paid_from_the_drawer_only_when_asked()
    {
        await using var app = await TestApp.StartAsync();
        var admin = await app.AdminAsync();
        var drawer = app.Get<DrawerService>();
        var session = await drawer.OpenSessionAsync(admin.Id, 100);
        var expenses = app.Get<ExpenseService>();

        // Both expenses are stored. Single on ExpensePayment below shows that only the one with
        // deductFromDrawer true reached the drawer, with its amount and description.
        await expenses.CreateExpenseAsync(new Expense { Description = "تنظيف", Amount = 15, Date = DateTime.Now, UserId = admin.Id }, deductFromDrawer: true);
        await expenses.CreateExpenseAsync(new Expense { Description = "إيجار", Amount = 500, Date = DateTime.Now, UserId = admin.Id }, deductFromDrawer: false);

        Assert.Equal(2, (await app.UnitOfWork.Repository<Expense>().GetAllAsync()).Count());
        var paid = (await drawer.GetTransactionsAsync(session.Id)).Single(t => t.Type == DrawerTransactionType.ExpensePayment);
        Assert.Equal((15m, "تنظيف"), (paid.Amount, paid.Description));
    }

    [Fact]
    public async Task A_drawer_opens_once_per_user_and_closes_with_the_difference_from_expected_cash()
    {
        await using var app = await TestApp.StartAsync();
        var admin = await app.AdminAsync();
        var drawer = app.Get<DrawerService>();
        var session = await drawer.OpenSessionAsync(admin.Id, 100);
        // A second open for the same user is refused while a session is still open.
        await Assert.ThrowsAsync<Exception>(() => drawer.OpenSessionAsync(admin.Id, 50));

        await drawer.RecordTransactionAsync(session.Id, 40, DrawerTransactionType.Sale, "فاتورة");
        await drawer.RecordTransactionAsync(session.Id, 10, DrawerTransactionType.CashIn, "فكة");
        await drawer.RecordTransactionAsync(session.Id, 25, DrawerTransactionType.CashOut, "سحب");
        // Expected cash is the opening 100, plus the sale 40, plus cash in 10, less cash out 25,
        // which is 125. Counting 120 gives a Difference of −5, actual minus expected.
        await drawer.CloseSessionAsync(session.Id, 120, "إغلاق");

        var closed = (await app.UnitOfWork.Repository<CashDrawerSession>().GetByIdAsync(session.Id))!;
        Assert.Equal((125m, 120m, -5m), (closed.ExpectedCash, closed.ActualCash, closed.Difference));
        Assert.NotNull(closed.EndTime);
        // Closing ends the session, so the user has no active one left.
        Assert.Null(await drawer.GetActiveSessionAsync(admin.Id));
    }

    [Fact]
    public async Task A_cheque_is_registered_pending_and_collected_once()
    {
        await using var app = await TestApp.StartAsync();
        var cheques = app.Get<ChequeService>();
        var cheque = new Cheque { ChequeNumber = "1001", BankName = "بنك فلسطين", Amount = 300, DueDate = DateTime.Today };

        await cheques.RegisterChequeAsync(cheque);
        Assert.False((await app.UnitOfWork.Repository<Cheque>().GetByIdAsync(cheque.Id))!.IsCollected);

        await cheques.CollectChequeAsync(cheque.Id);
        var collected = (await app.UnitOfWork.Repository<Cheque>().GetByIdAsync(cheque.Id))!;
        Assert.True(collected.IsCollected);
        Assert.NotNull(collected.CollectedDate);
        // A cheque that is already collected can't be collected again.
        await Assert.ThrowsAsync<Exception>(() => cheques.CollectChequeAsync(cheque.Id));
    }
}
