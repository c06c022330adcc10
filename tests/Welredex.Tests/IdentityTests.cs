/*
 * Exercises IdentityService against the seeded admin account (admin/admin123 with the Admin role):
 * login, logout, permission checks and password change. CurrentUser is the state these calls
 * share. A login replaces it and Logout clears it.
 */
using Welredex.Application.Services;
using Welredex.Domain.Entities;

namespace Welredex.Tests;

public class IdentityTests
{
    [Fact]
    public async Task Login_needs_an_active_user_with_that_password()
    {
        await using var app = await TestApp.StartAsync();
        var identity = app.Get<IdentityService>();
        // An inactive user with a correctly hashed password, to show that IsActive refuses the
        // login even when the password matches.
        await app.AddAsync(new User { Username = "old", FullName = "موظف سابق", PasswordHash = identity.HashPassword("secret"), IsActive = false });

        Assert.False(await identity.LoginAsync("admin", "wrong"));
        Assert.False(await identity.LoginAsync("old", "secret"));
        Assert.Null(identity.CurrentUser);

        Assert.True(await identity.LoginAsync("admin", "admin123"));
        Assert.Equal("Admin", identity.CurrentUser!.UserRoles.Single().Role!.Name);
        // The stored hash must not contain the plain password.
        Assert.DoesNotContain("admin123", identity.CurrentUser.PasswordHash);

        identity.Logout();
        Assert.Null(identity.CurrentUser);
    }

    [Fact]
    public async Task Admin_holds_every_permission_and_a_cashier_only_those_of_the_role()
    {
        await using var app = await TestApp.StartAsync();
        var identity = app.Get<IdentityService>();
        var cashierRole = (await app.UnitOfWork.Repository<Role>().FindAsync(r => r.Name == "Cashier")).Single();
        var cashier = new User { Username = "cashier", FullName = "كاشير", PasswordHash = identity.HashPassword("1234") };
        cashier.UserRoles.Add(new UserRole { UserId = cashier.Id, RoleId = cashierRole.Id });
        await app.AddAsync(cashier);

        // While nobody is logged in, every permission check returns false.
        Assert.False(identity.HasPermission("Pos.View"));
        await identity.LoginAsync("admin", "admin123");
        Assert.True(identity.HasPermission("Reports.View"));
        // Admin passes a named permission and also the "*" wildcard itself.
        Assert.True(identity.HasPermission("*"));

        // Logging in again without Logout switches CurrentUser to the cashier.
        await identity.LoginAsync("cashier", "1234");
        Assert.True(identity.HasPermission("Pos.View"));
        Assert.False(identity.HasPermission("Reports.View"));
        Assert.False(identity.HasPermission("*"));
    }

    [Fact]
    public async Task A_password_is_changed_only_with_the_old_one()
    {
        await using var app = await TestApp.StartAsync();
        var identity = app.Get<IdentityService>();
        await identity.LoginAsync("admin", "admin123");

        // ChangePasswordAsync returns a (success, message) pair. A wrong current password gives
        // false along with the Arabic refusal text.
        var (refused, message) = await identity.ChangePasswordAsync("nope", "new-pass");
        Assert.False(refused);
        Assert.Equal("كلمة المرور الحالية غير صحيحة", message);

        Assert.True((await identity.ChangePasswordAsync("admin123", "new-pass")).success);
        identity.Logout();
        // After the change, only the new password logs in.
        Assert.False(await identity.LoginAsync("admin", "admin123"));
        Assert.True(await identity.LoginAsync("admin", "new-pass"));
    }
}
