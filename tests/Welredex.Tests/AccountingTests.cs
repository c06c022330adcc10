/*
 * Tests the accounting and reporting services, each test against its own fresh TestApp. The tests
 * cover voucher posting, the refusal of bad journal entries without side effects, ageing of
 * customer debts, and the next-month sales prediction. Each test builds its data through
 * app.AddAsync and TestApp.SaleOf and reads results back through the unit-of-work repositories.
 */
using Welredex.Application.Services;
using Welredex.Domain.Entities;
using Welredex.Domain.Enums;

namespace Welredex.Tests;

public class AccountingTests
{
    [Fact]
    public async Task A_receipt_debits_the_main_account_and_a_payment_credits_it()
    {
        await using var app = await TestApp.StartAsync();
        var accounts = (await app.UnitOfWork.Repository<Account>().GetAllAsync()).ToDictionary(a => a.Code);
        var accounting = app.Get<AccountingService>();
        Voucher VoucherOf(VoucherType type, decimal amount, string contra) => new()
        {
            Type = type, Amount = amount, VoucherNumber = $"VCH-{contra}", Date = DateTime.Now,
            MainAccountId = accounts["1000"].Id, ContraAccountId = accounts[contra].Id
        };

        await accounting.ProcessVoucherAsync(VoucherOf(VoucherType.Receipt, 100, "4100"));
        await accounting.ProcessVoucherAsync(VoucherOf(VoucherType.Payment, 30, "5200"));

        // The receipt of 100 debits 1000 and credits 4100, and the payment of 30 credits 1000 and
        // debits 5200: 1000 ends at 100 − 30 = 70, 4100 at −100 because credits count as negative,
        // and 5200 at 30. The balances are read from entities loaded before posting, so the
        // service has to update those same tracked instances.
        Assert.Equal((70m, -100m, 30m), (accounts["1000"].Balance, accounts["4100"].Balance, accounts["5200"].Balance));
        var entries = (await app.UnitOfWork.Repository<JournalEntry>().GetWithIncludesAsync("Lines")).ToList();
        Assert.Equal(2, entries.Count);
        // Every posted entry has to balance, with its debit lines adding up to its credit lines.
        Assert.All(entries, e => Assert.Equal(e.Lines.Sum(l => l.Debit), e.Lines.Sum(l => l.Credit)));
        Assert.Equal(2, (await app.UnitOfWork.Repository<Voucher>().GetAllAsync()).Count());
    }

    [Fact]
    public async Task An_unbalanced_entry_or_an_unknown_account_is_refused()
    {
        await using var app = await TestApp.StartAsync();
        var accounting = app.Get<AccountingService>();

        // Assert.ThrowsAsync checks the exact exception type, so the service has to throw
        // System.Exception itself. The first entry has debits of 50 against credits of 40; the
        // second balances but uses account 9999, which the test expects to be unknown.
        await Assert.ThrowsAsync<Exception>(() => accounting.PostEntryAsync(DateTime.Now, "غير متوازن", "ManualJV", Guid.Empty,
            new[] { ("1000", 50m, 0m), ("4100", 0m, 40m) }));
        await Assert.ThrowsAsync<Exception>(() => accounting.PostEntryAsync(DateTime.Now, "حساب مجهول", "ManualJV", Guid.Empty,
            new[] { ("1000", 50m, 0m), ("9999", 0m, 50m) }));

        // Neither refused call may leave a saved entry or a changed balance behind.
        Assert.Empty(await app.UnitOfWork.Repository<JournalEntry>().GetAllAsync());
        Assert.All(await app.UnitOfWork.Repository<Account>().GetAllAsync(), a => Assert.Equal(0, a.Balance));
    }

    [Fact]
    public async Task Debts_are_aged_after_settlements_pay_off_the_oldest()
    {
        await using var app = await TestApp.StartAsync();
        var admin = await app.AdminAsync();
        var product = new Product { NameAr = "سلعة", Price = 10 };
        var owing = await app.AddAsync(new Customer { Name = "مدين", Phone = "0599" });
        var settled = await app.AddAsync(new Customer { Name = "مسدد" });
        Task AddDebtSale(Customer customer, decimal debt, int daysAgo, bool voided = false)
        {
            // SaleOf receives a quantity of debt / 10 of a product priced at 10 with nothing paid,
            // dated daysAgo days back.
            var sale = TestApp.SaleOf(admin.Id, product, debt / 10, paid: 0, customer, DateTime.UtcNow.AddDays(-daysAgo));
            sale.Items.Clear();
            sale.IsVoided = voided;
            return app.AddAsync(sale);
        }
        await AddDebtSale(owing, 100, 10);
        await AddDebtSale(owing, 50, 45);
        await AddDebtSale(owing, 70, 75, voided: true);
        await AddDebtSale(owing, 20, 100);
        await AddDebtSale(settled, 30, 5);
        await app.AddAsync(new CustomerPayment { CustomerId = owing.Id, Amount = 30, PaymentDate = DateTime.UtcNow });
        await app.AddAsync(new CustomerPayment { CustomerId = settled.Id, Amount = 30, PaymentDate = DateTime.UtcNow });

        var aging = await app.Get<ReportsService>().GetDebtAgingAsync();

        var item = Assert.Single(aging);
        // The customer owing has debts of 100 from 10 days ago, 50 from 45 days ago and 20 from
        // 100 days ago, and the voided 70 does not count. The payment of 30 clears the oldest debt
        // first: the 20 over 90 days, then 10 of the 50. That leaves 100 in 0–30 days and 40 in
        // 31–60 days, 140 in total. The customer settled paid its 30 in full and so does not
        // appear.
        Assert.Equal(("مدين", 100m, 40m, 0m, 0m, 140m), (item.CustomerName, item.Days0To30, item.Days31To60, item.Days61To90, item.Over90Days, item.TotalDebt));
    }

    [Fact]
    public async Task Next_month_is_predicted_from_the_recent_sales()
    {
        await using var app = await TestApp.StartAsync();
        var admin = await app.AdminAsync();
        var predictor = app.Get<SalesAiService>();
        // With no sales at all, the prediction is 0.
        Assert.Equal(0, await predictor.PredictNextMonthSalesAsync());

        var product = new Product { NameAr = "سلعة", Price = 100 };
        foreach (var (quantity, daysAgo, voided) in new[] { (6m, 10, false), (3m, 80, false), (5m, 120, false), (4m, 20, true) })
        {
            // Each sale is paid in full at quantity × 100, so the amounts are 600, 300 and 500,
            // plus a voided 400, dated 10, 80, 120 and 20 days back.
            var sale = TestApp.SaleOf(admin.Id, product, quantity, paid: quantity * 100, date: DateTime.UtcNow.AddDays(-daysAgo));
            sale.Items.Clear();
            sale.IsVoided = voided;
            await app.AddAsync(sale);
        }

        Assert.Equal(300, await predictor.PredictNextMonthSalesAsync());
    }
}
