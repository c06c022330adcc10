/*
 * Starts the WPF program in order: the data folder and a daily log, the database choice from
 * settings, the service container, database setup and seed data, the running settings, language
 * and scanner, a licence check that may ask for a key, and the login window. A failure from the
 * settings step on is logged as fatal, shown to the user and ends the program.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.VisualBasic;
using Serilog;
using Welredex.Application;
using Welredex.Application.Services;
using Welredex.Domain.Interfaces;
using Welredex.Infrastructure;
using Welredex.Infrastructure.Persistence;
using Welredex.WPF.Infrastructure;
using Welredex.WPF.Services;
using Welredex.WPF.ViewModels;
using Welredex.WPF.Views;

namespace Welredex.WPF;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Set once startup builds the container; until then it holds null despite its type.
    /// </summary>
    public static IServiceProvider ServiceProvider { get; private set; } = null!;

    /// <summary>
    /// Declared async void because this override returns void. Failures after the logger exists are
    /// caught below.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var dataFolder = SettingsService.DataFolder;
        // Made first, since the log, the settings file and the SQLite file all live in it.
        Directory.CreateDirectory(dataFolder);

        // 1. The log file in the data folder.
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(dataFolder, "logs", "welredex-.log"), rollingInterval: RollingInterval.Day)
            .CreateLogger();

        try
        {
            // 2. The settings choose the database; the services are joined.
            var settingsPath = Path.Combine(dataFolder, "settings.json");
            var settings = new SettingsService(settingsPath);
            // Only a stored value that parses as true picks PostgreSQL. A missing key, 'false' or
            // 'yes' all keep SQLite.
            var usePostgres = bool.TryParse(await settings.GetSettingAsync("UsePostgres", "false"), out var postgres) && postgres;
            var databasePath = Path.Combine(dataFolder, "welredex.db");
            // SQLite uses a file in the data folder. PostgreSQL reads its connection string from
            // settings, with a local default.
            var connectionString = usePostgres
                ? await settings.GetSettingAsync("PostgresConnection", "Host=localhost;Database=welredex;Username=postgres;Password=postgres")
                : $"Data Source={databasePath}";
            Log.Information("Starting Welredex on {Database}", usePostgres ? "PostgreSQL" : databasePath);

            var services = new ServiceCollection();
            // SettingsService, LicensingService, IdentityService, the scanner and the context
            // resolved later come from these two calls.
            services.AddApplication(settingsPath).AddInfrastructure(connectionString, usePostgres);
            // Singletons are shared for the program's life. View models and windows are transient,
            // so each request builds a new one.
            services.AddSingleton<SystemSettings>();
            services.AddSingleton<LocalizationService>();
            services.AddSingleton<PrintService>();
            // Built by a factory because it needs the path, provider flag and connection string
            // chosen above.
            services.AddSingleton(sp => new BackupService(sp.GetRequiredService<SettingsService>(), databasePath, usePostgres, connectionString));
            services.AddTransient<DashboardViewModel>();
            services.AddTransient<PosViewModel>();
            services.AddTransient<ProductsViewModel>();
            services.AddTransient<CategoriesViewModel>();
            services.AddTransient<InventoryViewModel>();
            services.AddTransient<CustomersViewModel>();
            services.AddTransient<SuppliersViewModel>();
            services.AddTransient<ExpensesViewModel>();
            services.AddTransient<PurchasesViewModel>();
            services.AddTransient<PurchaseDialogViewModel>();
            services.AddTransient<InvoicesViewModel>();
            services.AddTransient<UsersViewModel>();
            services.AddTransient<ReportsViewModel>();
            services.AddTransient<SettingsViewModel>();
            services.AddTransient<CashDrawerViewModel>();
            services.AddTransient<ChequeManagementViewModel>();
            services.AddTransient<StocktakingViewModel>();
            services.AddTransient<AccountingViewModel>();
            services.AddTransient<AuditLogViewModel>();
            services.AddTransient<VoucherViewModel>();
            services.AddTransient<JournalEntryViewModel>();
            services.AddTransient<MainViewModel>();
            services.AddTransient<LoginViewModel>();
            services.AddTransient<LoginWindow>();
            services.AddTransient<MainWindow>();
            // Must be built before step 3, which resolves the context from it.
            ServiceProvider = services.BuildServiceProvider();

            // 3. The schema and the first-start data.
            await DbInitializer.InitializeAsync(ServiceProvider);

            // 4. The running settings, the language and the scanner.
            var systemSettings = ServiceProvider.GetRequiredService<SystemSettings>();
            systemSettings.CurrencySymbol = await settings.GetSettingAsync("CurrencySymbol", "₪");
            // Parsed with the invariant culture, so '16.5' reads the same on any Windows locale.
            // '16,5' fails to parse and the tax becomes 0, just as a bad rate becomes 1.
            systemSettings.GlobalTaxPercentage = decimal.TryParse(await settings.GetSettingAsync("GlobalTaxPercentage", "16.0"), NumberStyles.Float, CultureInfo.InvariantCulture, out var tax) ? tax : 0;
            systemSettings.ExchangeRate = decimal.TryParse(await settings.GetSettingAsync("ExchangeRate", "1.0"), NumberStyles.Float, CultureInfo.InvariantCulture, out var rate) ? rate : 1;
            systemSettings.ShowPrintPreview = bool.TryParse(await settings.GetSettingAsync("ShowPrintPreview", "false"), out var preview) && preview;
            // AutoPrint and AutoOpenDrawer stay on unless the value parses as false. For example,
            // 'off' fails to parse and leaves them on, while ShowPrintPreview needs a stored true.
            systemSettings.AutoPrint = !bool.TryParse(await settings.GetSettingAsync("AutoPrint", "true"), out var autoPrint) || autoPrint;
            systemSettings.AutoOpenDrawer = !bool.TryParse(await settings.GetSettingAsync("AutoOpenDrawer", "true"), out var openDrawer) || openDrawer;
            ServiceProvider.GetRequiredService<LocalizationService>().SetLanguage(await settings.GetSettingAsync("Language", "ar-SA"));
            ServiceProvider.GetRequiredService<IBarcodeScanner>().Start();

            // 5. The licence: a locked or expired copy goes on only with a key that activates it.
            var licensing = ServiceProvider.GetRequiredService<LicensingService>();
            var status = await licensing.GetLicenseStatusAsync();
            // Only Locked and Expired stop startup here; any other status goes straight to login.
            if (status is LicenseStatus.Locked or LicenseStatus.Expired)
            {
                var deviceId = await licensing.GetCurrentHardwareIdAsync();
                // Cancel returns an empty string, which the check below treats as a failed key.
                var key = Interaction.InputBox(
                    $"{await licensing.GetLicenseInfoAsync()}\nمعرّف الجهاز: {deviceId}\nأدخل مفتاح التفعيل:", "تفعيل البرنامج", "");
                // The key is trimmed, so spaces copied around it don't count against it.
                if (string.IsNullOrWhiteSpace(key) || !await licensing.ActivateAsync(key.Trim()))
                {
                    MessageBox.Show("مفتاح التفعيل غير صحيح، سيتم إغلاق البرنامج.", "الترخيص", MessageBoxButton.OK, MessageBoxImage.Error);
                    Shutdown();
                    // Returning here keeps the login window from being made after Shutdown was
                    // asked for.
                    return;
                }
            }

            // 6. The login.
            var loginWindow = ServiceProvider.GetRequiredService<LoginWindow>();
            MainWindow = loginWindow;
            // The program ends when its last window closes, so it keeps running while the login
            // window or any later window is open.
            ShutdownMode = ShutdownMode.OnLastWindowClose;
            loginWindow.Show();
        }
        catch (Exception ex)
        {
            // Logged before the message box, which waits until the user closes it.
            Log.Fatal(ex, "Startup failed");
            MessageBox.Show($"تعذر تشغيل البرنامج: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Writes any buffered log events to the file before the process ends.
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
