/*
 * EF Core context for the whole program: a set per entity, the relationships and delete rules, and
 * a one-slot gate. Repository and UnitOfWork pass their calls through RunAsync or Run, so only one
 * operation uses the context at a time, as EF Core requires. Products on sale, purchase or
 * component lines, suppliers with purchases, users with drawer sessions and accounts with
 * sub-accounts can't be deleted. Deleting a category or a customer sets the reference to null.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Welredex.Domain.Entities;

namespace Welredex.Infrastructure.Persistence;

public class WelredexDbContext : DbContext
{
    // Every screen shares one context: its operations take turns through this gate.
    private readonly SemaphoreSlim _gate = new(1, 1);

    public WelredexDbContext(DbContextOptions<WelredexDbContext> options) : base(options)
    {
        // A refused delete fails in SaveChanges, which discards a failed save, not in Remove.
        ChangeTracker.CascadeDeleteTiming = CascadeTiming.OnSaveChanges;
    }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on access and keeps no state of its own.
    /// </summary>
    public DbSet<Product> Products => Set<Product>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<ProductBatch> ProductBatches => Set<ProductBatch>();
    public DbSet<ProductComponent> ProductComponents => Set<ProductComponent>();
    public DbSet<Sale> Sales => Set<Sale>();
    public DbSet<SaleItem> SaleItems => Set<SaleItem>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<SaleReturn> SaleReturns => Set<SaleReturn>();
    public DbSet<SaleReturnItem> SaleReturnItems => Set<SaleReturnItem>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<CustomerPayment> CustomerPayments => Set<CustomerPayment>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<SupplierPayment> SupplierPayments => Set<SupplierPayment>();
    public DbSet<Purchase> Purchases => Set<Purchase>();
    public DbSet<PurchaseItem> PurchaseItems => Set<PurchaseItem>();
    public DbSet<InventoryTransaction> InventoryTransactions => Set<InventoryTransaction>();
    public DbSet<InventoryAudit> InventoryAudits => Set<InventoryAudit>();
    public DbSet<InventoryAuditItem> InventoryAuditItems => Set<InventoryAuditItem>();
    public DbSet<Expense> Expenses => Set<Expense>();
    public DbSet<User> Users => Set<User>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<UserRole> UserRoles => Set<UserRole>();
    public DbSet<CashDrawerSession> CashDrawerSessions => Set<CashDrawerSession>();
    public DbSet<DrawerTransaction> DrawerTransactions => Set<DrawerTransaction>();
    public DbSet<Cheque> Cheques => Set<Cheque>();
    public DbSet<Account> Accounts => Set<Account>();
    public DbSet<Voucher> Vouchers => Set<Voucher>();
    public DbSet<JournalEntry> JournalEntries => Set<JournalEntry>();
    public DbSet<JournalEntryLine> JournalEntryLines => Set<JournalEntryLine>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<IntegrationSettings> IntegrationSettings => Set<IntegrationSettings>();
    public DbSet<MarketingCampaign> MarketingCampaigns => Set<MarketingCampaign>();
    public DbSet<Promotion> Promotions => Set<Promotion>();
    public DbSet<PromotionProduct> PromotionProducts => Set<PromotionProduct>();
    public DbSet<PriceList> PriceLists => Set<PriceList>();
    public DbSet<ProductPrice> ProductPrices => Set<ProductPrice>();

    /// <summary>
    /// Waits for the slot without blocking, runs the operation to the end and frees the slot even
    /// when it throws. The operation must not call Run or RunAsync again, since it already holds
    /// the one slot and the call would wait forever.
    /// </summary>
    internal async Task<TResult> RunAsync<TResult>(Func<Task<TResult>> operation)
    {
        // After this ConfigureAwait(false) the operation may run off the UI thread, so it must not
        // touch UI objects.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await operation().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Blocking form for the synchronous Update and Remove: the calling thread, the UI thread
    /// included, waits until the slot is free.
    /// </summary>
    internal void Run(Action operation)
    {
        _gate.Wait();
        try
        {
            operation();
        }
        finally
        {
            _gate.Release();
        }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Ids are made by the entities themselves, so an entity reached through a navigation
        // with its Id set is new to the database, not an existing row.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
            modelBuilder.Entity(entityType.ClrType).Property(nameof(BaseEntity.Id)).ValueGeneratedNever();

        modelBuilder.Entity<Product>(b =>
        {
            // Deleting a category leaves its products with a null CategoryId.
            b.HasOne(p => p.Category).WithMany().HasForeignKey(p => p.CategoryId).OnDelete(DeleteBehavior.SetNull);
            // ProductId is a non-null Guid, so by EF's default a product's delete removes its
            // batches. The same holds for the component rows it owns through MainProductId.
            b.HasMany(p => p.Batches).WithOne().HasForeignKey(x => x.ProductId);
            b.HasMany(p => p.Components).WithOne().HasForeignKey(c => c.MainProductId);
        });
        // A product still listed as another's component can't be deleted; the save fails instead.
        modelBuilder.Entity<ProductComponent>()
            .HasOne(c => c.ComponentProduct).WithMany().HasForeignKey(c => c.ComponentProductId).OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<Sale>(b =>
        {
            // Deleting a customer keeps its sales and sets their CustomerId to null.
            b.HasOne(s => s.Customer).WithMany(c => c.Sales).HasForeignKey(s => s.CustomerId).OnDelete(DeleteBehavior.SetNull);
            // Sale lines have a non-null SaleId, so they are deleted with their sale.
            b.HasMany(s => s.Items).WithOne(i => i.Sale).HasForeignKey(i => i.SaleId);
            b.HasMany(s => s.Payments).WithOne().HasForeignKey(p => p.SaleId);
        });
        // A product on any sale line can't be deleted.
        modelBuilder.Entity<SaleItem>()
            .HasOne(i => i.Product).WithMany().HasForeignKey(i => i.ProductId).OnDelete(DeleteBehavior.Restrict);
        // Return lines go with their return when it is deleted.
        modelBuilder.Entity<SaleReturn>().HasMany(r => r.Items).WithOne().HasForeignKey(i => i.SaleReturnId);

        modelBuilder.Entity<Purchase>(b =>
        {
            // A supplier with purchases can't be deleted, while a purchase's lines are deleted
            // with it.
            b.HasOne(p => p.Supplier).WithMany(s => s.Purchases).HasForeignKey(p => p.SupplierId).OnDelete(DeleteBehavior.Restrict);
            b.HasMany(p => p.Items).WithOne().HasForeignKey(i => i.PurchaseId);
        });
        // A product on any purchase line can't be deleted.
        modelBuilder.Entity<PurchaseItem>()
            .HasOne(i => i.Product).WithMany().HasForeignKey(i => i.ProductId).OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<InventoryAudit>().HasMany(a => a.Items).WithOne().HasForeignKey(i => i.InventoryAuditId);
        modelBuilder.Entity<InventoryAuditItem>().HasOne(i => i.Product).WithMany().HasForeignKey(i => i.ProductId);

        // A user's role links are deleted with the user. RoleId is a non-null Guid too, so
        // deleting a role removes its links.
        modelBuilder.Entity<User>().HasMany(u => u.UserRoles).WithOne().HasForeignKey(ur => ur.UserId);
        modelBuilder.Entity<UserRole>().HasOne(ur => ur.Role).WithMany().HasForeignKey(ur => ur.RoleId);
        // A user with drawer sessions can't be deleted.
        modelBuilder.Entity<CashDrawerSession>()
            .HasOne(s => s.User).WithMany().HasForeignKey(s => s.UserId).OnDelete(DeleteBehavior.Restrict);

        // An account with sub-accounts can't be deleted, so a seeded group such as '1' stays while
        // it has children.
        modelBuilder.Entity<Account>()
            .HasMany(a => a.SubAccounts).WithOne().HasForeignKey(a => a.ParentAccountId).OnDelete(DeleteBehavior.Restrict);
        modelBuilder.Entity<JournalEntry>().HasMany(j => j.Lines).WithOne().HasForeignKey(l => l.JournalEntryId);
        modelBuilder.Entity<Promotion>().HasMany(p => p.Products).WithOne().HasForeignKey(p => p.PromotionId);
    }
}
