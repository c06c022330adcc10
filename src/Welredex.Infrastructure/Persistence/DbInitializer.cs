/*
 * Prepares the database at start and then adds any missing seed roles, the admin user and the
 * chart-of-accounts entries. Each seed is matched by role name, username or account code, so a
 * second run adds nothing. Roles are saved before the admin is built, because the admin's role
 * link looks the Admin role up in the database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Welredex.Application.Services;
using Welredex.Domain.Entities;
using Welredex.Domain.Enums;

namespace Welredex.Infrastructure.Persistence;

/// <summary>
/// Creates the schema from the model and seeds what a first start needs. Safe to run at every start.
/// </summary>
public static class DbInitializer
{
    /// <summary>
    /// The admin is found by this username. If that user exists, nothing about it is changed, its
    /// password included.
    /// </summary>
    public const string AdminUsername = "admin";
    public const string AdminPassword = "admin123";

    /// <summary>
    /// Permissions use the comma-separated form that Role.Permissions reads, with '*' for all. A
    /// role whose name already exists keeps its stored permissions.
    /// </summary>
    private static readonly (string Name, string Permissions)[] SeedRoles =
    {
        ("Admin", "*"),
        ("Cashier", "Dashboard.View,Pos.View,Invoices.View,Customers.View,CashDrawer.View,Expenses.View"),
        ("Accountant", "Dashboard.View,Invoices.View,Purchases.View,Expenses.View,Customers.View,Suppliers.View,Cheques.View,Vouchers.View,JournalEntries.View,Accounting.View,Reports.View")
    };

    // Code, name, type, parent code (null for the groups at the top).
    private static readonly (string Code, string Name, AccountType Type, string? Parent)[] SeedAccounts =
    {
        ("1", "الأصول", AccountType.Asset, null),
        ("1000", "الصندوق", AccountType.Asset, "1"),
        ("1100", "البنك", AccountType.Asset, "1"),
        ("1200", "ذمم العملاء", AccountType.Asset, "1"),
        ("1300", "المخزون", AccountType.Asset, "1"),
        ("2", "الالتزامات", AccountType.Liability, null),
        ("2100", "ذمم الموردين", AccountType.Liability, "2"),
        ("3", "حقوق الملكية", AccountType.Equity, null),
        ("3100", "رأس المال", AccountType.Equity, "3"),
        ("4", "الإيرادات", AccountType.Revenue, null),
        ("4100", "إيرادات المبيعات", AccountType.Revenue, "4"),
        ("5", "المصروفات", AccountType.Expense, null),
        ("5100", "تكلفة البضاعة المباعة", AccountType.Expense, "5"),
        ("5200", "مصروفات عامة", AccountType.Expense, "5")
    };

    /// <summary>
    /// Services come from a new scope, which is disposed when the method returns.
    /// </summary>
    public static async Task InitializeAsync(IServiceProvider services)
    {
        using var scope = services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<WelredexDbContext>();
        var identityService = scope.ServiceProvider.GetRequiredService<IdentityService>();
        await context.Database.EnsureCreatedAsync();
        // A database made by an earlier version's migrations gets those it lacks; one made from the model has none recorded.
        if ((await context.Database.GetAppliedMigrationsAsync()).Any())
            await context.Database.MigrateAsync();

        foreach (var (name, permissions) in SeedRoles)
        {
            if (!await context.Roles.AnyAsync(r => r.Name == name))
                context.Roles.Add(new Role { Name = name, Permissions = permissions });
        }
        // Saved now so the Admin role query below can find a role added in this run.
        await context.SaveChangesAsync();

        if (!await context.Users.AnyAsync(u => u.Username == AdminUsername))
        {
            var admin = new User { Username = AdminUsername, FullName = "مدير النظام", PasswordHash = identityService.HashPassword(AdminPassword) };
            var adminRole = await context.Roles.FirstAsync(r => r.Name == "Admin");
            // The link is set by ids, so it carries the admin's Id before any save.
            admin.UserRoles.Add(new UserRole { UserId = admin.Id, RoleId = adminRole.Id });
            context.Users.Add(admin);
        }

        var accounts = await context.Accounts.ToListAsync();
        // On an empty table, '1' is added without a parent and joins the list, so '1000' then
        // finds it and takes its Id. If '1' already existed, '1000' finds the stored row. A parent
        // must come before its children in SeedAccounts, or ParentAccountId stays null.
        foreach (var (code, name, type, parent) in SeedAccounts.Where(a => accounts.All(x => x.Code != a.Code)))
        {
            var account = new Account
            {
                Code = code,
                Name = name,
                Type = type,
                IsGroup = parent == null,
                ParentAccountId = accounts.FirstOrDefault(a => a.Code == parent)?.Id
            };
            // Joining the list lets later seeds find this account as their parent.
            accounts.Add(account);
            context.Accounts.Add(account);
        }
        // One save covers the admin user and every new account.
        await context.SaveChangesAsync();
    }
}
