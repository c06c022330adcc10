/*
 * Gives each test its own copy of the program's services, over a fresh temp folder and either a
 * SQLite file in it or a uniquely named PostgreSQL database. Tests get an instance only through
 * StartAsync, which seeds it before returning it. The helpers fetch the unit of work from the
 * provider on each call and save as soon as they add. DisposeAsync tears down in order: the
 * provider, the SQLite pools, the PostgreSQL database, then the folder.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Welredex.Application;
using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;
using Welredex.Infrastructure;
using Welredex.Infrastructure.Persistence;

namespace Welredex.Tests;

/// <summary>
/// The program's services joined as its start joins them (AddApplication + AddInfrastructure + seeding),
/// on a SQLite file of its own or on a database of its own on the PostgreSQL server.
/// </summary>
public sealed class TestApp : IAsyncDisposable
{
    /// <summary>
    /// With WELREDEX_TEST_PG unset, a local default is used; it names no database, so it serves
    /// both for building each instance's connection string and for connecting to drop the database.
    /// </summary>
    public static string PostgresServer =>
        Environment.GetEnvironmentVariable("WELREDEX_TEST_PG") ?? "Host=localhost;Username=postgres;Password=postgres";

    private readonly string _folder = Directory.CreateTempSubdirectory("welredex-").FullName;
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so the name can go unquoted into DROP
    /// DATABASE.
    /// </summary>
    private readonly string _database = $"welredex_{Guid.NewGuid():N}";

    private TestApp(bool postgres)
    {
        IsPostgres = postgres;
        // The settings file stays in the temp folder even when the data lives on PostgreSQL.
        var connection = postgres
            ? $"{PostgresServer};Database={_database}"
            : $"Data Source={Path.Combine(_folder, "welredex.db")}";
        Services = new ServiceCollection()
            .AddApplication(Path.Combine(_folder, "settings.json"))
            .AddInfrastructure(connection, postgres)
            .BuildServiceProvider();
    }

    public bool IsPostgres { get; }
    public ServiceProvider Services { get; }
    public string Folder => _folder;
    public IUnitOfWork UnitOfWork => Get<IUnitOfWork>();

    public static async Task<TestApp> StartAsync(bool postgres = false)
    {
        var app = new TestApp(postgres);
        // Seeding runs before the app is returned, so AdminAsync can find the admin user.
        await DbInitializer.InitializeAsync(app.Services);
        return app;
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public async Task<User> AdminAsync() =>
        (await UnitOfWork.Repository<User>().FindAsync(u => u.Username == DbInitializer.AdminUsername)).Single();

    public async Task<Product> AddProductAsync(string name, decimal stock, decimal price = 10, decimal cost = 6)
    {
        var product = new Product { NameAr = name, StockQuantity = stock, Price = price, CostPrice = cost };
        await UnitOfWork.Repository<Product>().AddAsync(product);
        await UnitOfWork.SaveChangesAsync();
        return product;
    }

    /// <summary>A sale as the POS builds it: cash paid now, the rest owed by the customer.</summary>
    public static Sale SaleOf(Guid userId, Product product, decimal quantity, decimal paid, Customer? customer = null, DateTime? date = null)
    {
        // With quantity 3, price 10 and paid 20, the total is 30 and the sale gets a cash payment
        // of 20 plus an on-credit payment of 10. Paid 0 gives only the credit payment, and paid of
        // 30 or more gives only cash.
        var total = quantity * product.Price;
        var sale = new Sale
        {
            InvoiceNumber = $"INV-{Guid.NewGuid():N}",
            SaleDate = date ?? DateTime.UtcNow,
            TotalAmount = total,
            FinalAmount = total,
            CustomerId = customer?.Id,
            UserId = userId,
            Items = { new SaleItem { ProductId = product.Id, Quantity = quantity, UnitPrice = product.Price, CostPrice = product.CostPrice, Total = total } }
        };
        if (paid > 0) sale.Payments.Add(new Payment { Amount = paid, Method = PaymentMethod.Cash });
        if (total > paid) sale.Payments.Add(new Payment { Amount = total - paid, Method = PaymentMethod.OnCredit });
        return sale;
    }

    public async Task<T> AddAsync<T>(T entity) where T : class
    {
        await UnitOfWork.Repository<T>().AddAsync(entity);
        await UnitOfWork.SaveChangesAsync();
        return entity;
    }

    public async Task<decimal> StockOfAsync(Guid productId) =>
        (await UnitOfWork.Repository<Product>().GetByIdAsync(productId))!.StockQuantity;

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        // Closing pooled SQLite handles releases the database file so the folder can be deleted.
        SqliteConnection.ClearAllPools();
        if (IsPostgres)
        {
            await using var connection = new NpgsqlConnection(PostgresServer);
            await connection.OpenAsync();
            // The connection names no database, so it is not attached to the one being dropped,
            // and FORCE ends any sessions still open on it.
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS {_database} WITH (FORCE)", connection).ExecuteNonQueryAsync();
        }
        // An IOException is ignored so that cleanup does not fail the test, though the folder may
        // then remain.
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }
}
