/*
 * Checks the database layer: DbInitializer seeding and upgrading an older schema, and how the unit
 * of work behaves after a refused save. In PostgresTests it also covers concurrent loads and
 * blocking waits on a TestApp backed by PostgreSQL. Where it matters, results are read through a
 * new DI scope. That scope's own IUnitOfWork sees only what reached the database, not what the
 * test's tracker holds.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Welredex.Domain.Entities;
using Welredex.Domain.Enums;
using Welredex.Domain.Interfaces;
using Welredex.Infrastructure.Persistence;

namespace Welredex.Tests;

public class PersistenceTests
{
    [Fact]
    public async Task Seeding_twice_duplicates_nothing()
    {
        await using var app = await TestApp.StartAsync();
        // The app starts already seeded, so this call is the second seeding.
        await DbInitializer.InitializeAsync(app.Services);

        Assert.Equal(new[] { "Accountant", "Admin", "Cashier" }, (await app.UnitOfWork.Repository<Role>().GetAllAsync()).Select(r => r.Name).Order());
        Assert.Single(await app.UnitOfWork.Repository<User>().GetAllAsync());
        var accounts = (await app.UnitOfWork.Repository<Account>().GetAllAsync()).ToList();
        // Account codes must be unique, which shows no account was inserted twice.
        Assert.Equal(accounts.Count, accounts.Select(a => a.Code).Distinct().Count());
        Assert.False(accounts.Single(a => a.Code == "1000").IsGroup);
    }

    [Fact]
    public async Task A_refused_delete_of_a_kit_component_leaves_the_next_save_working_and_the_product_in_place()
    {
        await using var app = await TestApp.StartAsync();
        var part = await app.AddProductAsync("كوب", 5);
        // The kit uses part as a component, so deleting part is refused.
        var kit = await app.AddAsync(new Product { NameAr = "طقم", Type = ProductType.Kit, Components = { new ProductComponent { ComponentProductId = part.Id, Quantity = 2 } } });

        // As the products screen deletes: Remove and save in one try.
        await Assert.ThrowsAnyAsync<Exception>(async () =>
        {
            app.UnitOfWork.Repository<Product>().Remove(part);
            await app.UnitOfWork.SaveChangesAsync();
        });
        // If the refused delete stayed pending, this save would fail on it again.
        await app.AddAsync(new Category { NameAr = "أدوات" });
        await app.UnitOfWork.SaveChangesAsync();

        // A fresh scope reads the database. It shows the category was saved and that the part, its
        // kit link and its stock of 5 are all still there.
        using var scope = app.Services.CreateScope();
        var database = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
        Assert.Single(await database.Repository<Category>().GetAllAsync());
        Assert.Equal(part.Id, (await database.Repository<ProductComponent>().FindAsync(c => c.MainProductId == kit.Id)).Single().ComponentProductId);
        Assert.Equal(5, (await database.Repository<Product>().GetByIdAsync(part.Id))!.StockQuantity);
    }

    [Fact]
    public async Task A_database_made_by_the_older_migrations_gets_the_columns_they_add_at_start()
    {
        await using var app = await TestApp.StartAsync();
        // As the migrations made it before the product pin and the sale item cost.
        using (var scope = app.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<WelredexDbContext>().Database.ExecuteSqlRawAsync("""
                ALTER TABLE Products DROP COLUMN IsPinned;
                ALTER TABLE SaleItems DROP COLUMN CostPrice;
                CREATE TABLE "__EFMigrationsHistory" ("MigrationId" TEXT NOT NULL PRIMARY KEY, "ProductVersion" TEXT NOT NULL);
                INSERT INTO "__EFMigrationsHistory" VALUES ('20260101000000_InitialCreate', '10.0.0');
                """);

        // Initialization must find the missing columns and add them back, even though the history
        // already lists a migration.
        await DbInitializer.InitializeAsync(app.Services);

        var pen = await app.AddAsync(new Product { NameAr = "قلم", IsPinned = true });
        Assert.Equal(pen.Id, (await app.UnitOfWork.Repository<Product>().FindAsync(p => p.IsPinned)).Single().Id);
        // Saving a sale item needs the restored SaleItems.CostPrice column.
        await app.AddAsync(TestApp.SaleOf((await app.AdminAsync()).Id, pen, 1, paid: 0));
        Assert.Single(await app.UnitOfWork.Repository<SaleItem>().GetAllAsync());
    }
}

/// <summary>
/// Tests in the PostgreSQL collection don't run in parallel with each other.
/// </summary>
[Collection("PostgreSQL")]
public class PostgresTests
{
    [Fact]
    public async Task Seeding_many_loads_at_once_and_local_dates_work_on_the_server()
    {
        await using var app = await TestApp.StartAsync(postgres: true);
        var unitOfWork = app.UnitOfWork;

        var admin = await app.AdminAsync();
        // FindWithIncludesAsync loads the Role navigation by its name.
        Assert.Equal("Admin", (await unitOfWork.Repository<UserRole>().FindWithIncludesAsync(r => r.UserId == admin.Id, "Role")).Single().Role!.Name);

        // Every screen loads at once through the one unit of work.
        var loads = Enumerable.Range(0, 30).Select(i => (i % 3) switch
        {
            0 => (Task)unitOfWork.Repository<Account>().GetAllAsync(),
            1 => unitOfWork.Repository<User>().GetWithIncludesAsync("UserRoles", "UserRoles.Role"),
            _ => unitOfWork.Repository<Product>().FindAsync(p => p.IsPinned)
        });
        // The test passes only if all 30 overlapping calls on the one unit of work complete
        // without an exception.
        await Task.WhenAll(loads);

        // Date is a local DateTime.Now, which the server must store and return unchanged.
        var expense = new Expense { Description = "كهرباء", Amount = 50, Category = "General", Date = DateTime.Now };
        var purchaseDate = DateTime.Now;
        await unitOfWork.Repository<Expense>().AddAsync(expense);
        await unitOfWork.SaveChangesAsync();
        // Filtering with a local time one minute past the save must still find the row, and the
        // value read back must match to within a millisecond.
        var saved = (await unitOfWork.Repository<Expense>().FindAsync(e => e.Date <= purchaseDate.AddMinutes(1))).Single();
        Assert.Equal(expense.Date, saved.Date, TimeSpan.FromMilliseconds(1));
    }

    [Fact]
    public async Task A_synchronous_wait_on_a_query_from_a_ui_thread_does_not_hang()
    {
        await using var app = await TestApp.StartAsync(postgres: true);
        var repository = app.UnitOfWork.Repository<Product>();
        // These queries keep running in the background, so the one below competes with them.
        var busy = Task.WhenAll(Enumerable.Range(0, 10).Select(_ => app.UnitOfWork.Repository<Account>().GetAllAsync()));

        // A thread whose synchronization context never runs what is posted to it, as a blocked UI thread.
        var waited = false;
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new BlockedContext());
            var task = repository.FindAsync(p => p.Barcode == "123");
            // Wait returns true only if the query finishes without needing the blocked context. No
            // product has barcode 123, so the result must be empty.
            waited = task.Wait(TimeSpan.FromSeconds(20)) && !task.Result.Any();
        });
        thread.Start();
        thread.Join();

        // Lets the background queries finish before the app is disposed.
        await busy;
        Assert.True(waited);
    }

    private sealed class BlockedContext : SynchronizationContext
    {
        /// <summary>
        /// Drops every posted callback, so any continuation that tries to resume on this context
        /// never runs.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) { }
    }
}
