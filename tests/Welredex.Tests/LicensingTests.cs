/*
 * Checks LicensingService through the InstallDate, ActivationKey and LicenseType entries it keeps
 * in SettingsService.
 */
using Welredex.Application.Services;

namespace Welredex.Tests;

public class LicensingTests
{
    [Fact]
    public async Task A_fresh_install_is_in_trial_and_is_locked_after_the_trial_days()
    {
        await using var app = await TestApp.StartAsync();
        var licensing = app.Get<LicensingService>();

        Assert.Equal(LicenseStatus.Trial, await licensing.GetLicenseStatusAsync());

        // InstallDate is stored as round-trip ("O") UTC text. A date four days back already lies
        // beyond the trial.
        await app.Get<SettingsService>().SetSettingAsync("InstallDate", DateTime.UtcNow.AddDays(-4).ToString("O"));
        Assert.Equal(LicenseStatus.Locked, await licensing.GetLicenseStatusAsync());
    }

    [Fact]
    public async Task A_wrong_key_is_refused_and_changes_nothing()
    {
        await using var app = await TestApp.StartAsync();
        var licensing = app.Get<LicensingService>();
        var settings = app.Get<SettingsService>();
        await settings.SetSettingAsync("InstallDate", DateTime.UtcNow.AddDays(-10).ToString("O"));

        // An invalid key is refused.
        Assert.False(await licensing.ActivateAsync("ABCDEF0123456789ABCDEF"));

        Assert.Equal(LicenseStatus.Locked, await licensing.GetLicenseStatusAsync());
        // Both settings still read as the defaults passed in, so nothing was written.
        Assert.Equal("", await settings.GetSettingAsync("ActivationKey", ""));
        Assert.Equal("None", await settings.GetSettingAsync("LicenseType", "None"));
    }
}
