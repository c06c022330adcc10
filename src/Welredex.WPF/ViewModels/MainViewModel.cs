/*
 * Drives the application shell by holding one instance of each section view model and swapping
 * CurrentView between them when a navigation command runs. Sections that show lists or statistics
 * go through NavigateAsync, which switches the view first and then awaits that section's load
 * method. The rest go through Navigate, which only switches; both catch any exception and report
 * it in a message box with the section's Arabic name. Permission flags and user display strings
 * are read from IdentityService on every access, while license and store details arrive later from
 * a load the constructor starts without awaiting. Logout hands the application to a LoginWindow
 * resolved from the service provider and closes every other window.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Welredex.Application.Services;
using Welredex.Domain.Entities;
using Welredex.WPF.Views;

namespace Welredex.WPF.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Holds whichever section view model is active; typed as object so any of the injected
        /// section view models can be assigned without a shared base type.
        /// </summary>
        private object _currentView;
        private readonly DashboardViewModel _dashboardVm;
        private readonly PosViewModel _posVm;
        private readonly ProductsViewModel _productsVm;
        private readonly CategoriesViewModel _categoriesVm;
        private readonly InventoryViewModel _inventoryVm;
        private readonly CustomersViewModel _customersVm;
        private readonly SuppliersViewModel _suppliersVm;
        private readonly ExpensesViewModel _expensesVm;
        private readonly PurchasesViewModel _purchasesVm;
        private readonly InvoicesViewModel _invoicesVm;
        private readonly UsersViewModel _usersVm;
        private readonly ReportsViewModel _reportsVm;
        private readonly SettingsViewModel _settingsVm;
        private readonly CashDrawerViewModel _cashDrawerVm;
        private readonly ChequeManagementViewModel _chequeVm;
        private readonly StocktakingViewModel _stocktakingVm;
        private readonly AccountingViewModel _accountingVm;
        private readonly AuditLogViewModel _auditLogVm;
        private readonly VoucherViewModel _voucherVm;
        private readonly JournalEntryViewModel _journalEntryVm;
        private readonly Welredex.WPF.Services.LocalizationService _localizationService;
        private readonly Welredex.Application.Services.IdentityService _identityService;
        private readonly Welredex.Application.Services.LicensingService _licensingService;
        private readonly Welredex.Application.Services.SettingsService _settingsService;

        public object CurrentView
        {
            get => _currentView;
            set => SetProperty(ref _currentView, value);
        }

        // Localization
        public FlowDirection FlowDirection => _localizationService.CurrentFlowDirection;

        // RBAC Permissions
        public bool IsAdmin => _identityService.HasPermission("*");
        /// <summary>
        /// Each flag calls HasPermission with a fixed key on every read, so nothing is cached.
        /// Categories, Inventory, Stocktaking, Purchases, CashDrawer, Users and Settings also pass
        /// when IsAdmin, the wildcard key, holds; the other flags rely on their own key alone.
        /// </summary>
        public bool CanViewDashboard => _identityService.HasPermission("Dashboard.View");
        public bool CanViewPos => _identityService.HasPermission("Pos.View");
        public bool CanViewProducts => _identityService.HasPermission("Products.View");
        public bool CanViewCategories => _identityService.HasPermission("Categories.View") || IsAdmin;
        public bool CanViewInventory => _identityService.HasPermission("Inventory.View") || IsAdmin;
        public bool CanViewStocktaking => _identityService.HasPermission("Stocktaking.View") || IsAdmin;
        public bool CanViewInvoices => _identityService.HasPermission("Invoices.View");
        public bool CanViewPurchases => _identityService.HasPermission("Purchases.View") || IsAdmin;
        public bool CanViewExpenses => _identityService.HasPermission("Expenses.View");
        public bool CanViewCustomers => _identityService.HasPermission("Customers.View");
        public bool CanViewSuppliers => _identityService.HasPermission("Suppliers.View");
        public bool CanViewCashDrawer => _identityService.HasPermission("CashDrawer.View") || IsAdmin;
        public bool CanViewCheques => _identityService.HasPermission("Cheques.View");
        public bool CanViewVouchers => _identityService.HasPermission("Vouchers.View");
        public bool CanViewJournalEntries => _identityService.HasPermission("JournalEntries.View");
        public bool CanViewAccounting => _identityService.HasPermission("Accounting.View");
        public bool CanViewReports => _identityService.HasPermission("Reports.View");
        public bool CanViewUsers => _identityService.HasPermission("Users.View") || IsAdmin;
        public bool CanViewSettings => _identityService.HasPermission("Settings.View") || IsAdmin;

        // Display user information
        public string CurrentUserName => _identityService.CurrentUser?.FullName ?? "ضيف";
        /// <summary>
        /// Takes the role of the first entry in the user's UserRoles; a missing user, an empty or
        /// null role list, or a null Role or Name at any step falls back to the Arabic placeholder.
        /// </summary>
        public string CurrentUserRole => _identityService.CurrentUser?.UserRoles?.FirstOrDefault()?.Role?.Name ?? "بدون صلاحية";
        /// <summary>
        /// CurrentUserName is never null because of its fallback, so only an empty FullName reaches
        /// the "U" branch; for example, "sara" gives "S", and a name starting with an Arabic letter
        /// is returned unchanged by ToUpper.
        /// </summary>
        public string UserInitial => string.IsNullOrEmpty(CurrentUserName) ? "U" : CurrentUserName[0].ToString().ToUpper();

        // Display store name and license info
        private string _storeName = "متجري POS";
        /// <summary>
        /// Starts with a built-in default and is overwritten when LoadLicenseInfoAsync reads the
        /// StoreName setting, which is passed the same default text.
        /// </summary>
        public string StoreName
        {
            get => _storeName;
            set => SetProperty(ref _storeName, value);
        }

        /// <summary>
        /// Shows the loading placeholder until GetLicenseInfoAsync completes; it keeps that text if
        /// the load fails.
        /// </summary>
        private string _licenseInfo = "جاري التحميل...";
        public string LicenseInfo
        {
            get => _licenseInfo;
            set => SetProperty(ref _licenseInfo, value);
        }

        private int? _remainingDays;
        /// <summary>
        /// Stays null unless the licensing service returns a day count.
        /// </summary>
        public int? RemainingDays
        {
            get => _remainingDays;
            set => SetProperty(ref _remainingDays, value);
        }

        /// <summary>
        /// Recomputed from RemainingDays on each read: any value, including zero or a negative
        /// count, counts as annual, and only null does not.
        /// </summary>
        public bool IsAnnualLicense => RemainingDays.HasValue;

        // Commands
        public ICommand LogoutCommand { get; }
        /// <summary>
        /// Each navigation command is built once in the constructor, ignores its parameter and
        /// delegates to Navigate or NavigateAsync with the section's Arabic name for error
        /// messages.
        /// </summary>
        public ICommand ShowDashboardCommand { get; }
        public ICommand ShowPosCommand { get; }
        public ICommand ShowProductsCommand { get; }
        public ICommand ShowCategoriesCommand { get; }
        public ICommand ShowInventoryCommand { get; }
        public ICommand ShowCustomersCommand { get; }
        public ICommand ShowSuppliersCommand { get; }
        public ICommand ShowExpensesCommand { get; }
        public ICommand ShowPurchasesCommand { get; }
        public ICommand ShowInvoicesCommand { get; }
        public ICommand ShowUsersCommand { get; }
        public ICommand ShowReportsCommand { get; }
        public ICommand ShowSettingsCommand { get; }
        public ICommand ShowCashDrawerCommand { get; }
        public ICommand ShowChequesCommand { get; }
        public ICommand ShowStocktakingCommand { get; }
        public ICommand ShowAccountingCommand { get; }
        public ICommand ShowAuditLogCommand { get; }
        public ICommand ShowVouchersCommand { get; }
        public ICommand ShowJournalEntryCommand { get; }

        /// <summary>
        /// Stores the dependencies, starts LoadLicenseInfoAsync without awaiting it so the
        /// constructor returns at once with placeholder license text, builds LogoutCommand, selects
        /// the dashboard, then builds the navigation commands.
        /// </summary>
        public MainViewModel(
            DashboardViewModel dashboardVm,
            PosViewModel posVm,
            ProductsViewModel productsVm,
            CategoriesViewModel categoriesVm,
            InventoryViewModel inventoryVm,
            CustomersViewModel customersVm,
            SuppliersViewModel suppliersVm,
            ExpensesViewModel expensesVm,
            PurchasesViewModel purchasesVm,
            InvoicesViewModel invoicesVm,
            UsersViewModel usersVm,
            ReportsViewModel reportsVm,
            SettingsViewModel settingsVm,
            CashDrawerViewModel cashDrawerVm,
            ChequeManagementViewModel chequeVm,
            StocktakingViewModel stocktakingVm,
            AccountingViewModel accountingVm,
            AuditLogViewModel auditLogVm,
            VoucherViewModel voucherVm,
            JournalEntryViewModel journalEntryVm,
            Welredex.WPF.Services.LocalizationService localizationService,
            Welredex.Application.Services.IdentityService identityService,
            Welredex.Application.Services.LicensingService licensingService,
            Welredex.Application.Services.SettingsService settingsService)
        {
            _dashboardVm = dashboardVm;
            _posVm = posVm;
            _productsVm = productsVm;
            _categoriesVm = categoriesVm;
            _inventoryVm = inventoryVm;
            _customersVm = customersVm;
            _suppliersVm = suppliersVm;
            _expensesVm = expensesVm;
            _purchasesVm = purchasesVm;
            _invoicesVm = invoicesVm;
            _usersVm = usersVm;
            _reportsVm = reportsVm;
            _settingsVm = settingsVm;
            _cashDrawerVm = cashDrawerVm;
            _localizationService = localizationService;
            _identityService = identityService;
            _licensingService = licensingService;
            _settingsService = settingsService;
            _voucherVm = voucherVm;
            _journalEntryVm = journalEntryVm;

            // Asynchronously load license information on startup
            _ = LoadLicenseInfoAsync();

            // Logout Command
            LogoutCommand = new RelayCommand(_ => Logout());

            // Set Dashboard as initial active view
            CurrentView = _dashboardVm;

            // Navigation Commands with data loading & error boundary
            ShowDashboardCommand = new RelayCommand(async _ =>
            {
                // Switches the view before awaiting LoadStatsAsync so the dashboard appears
                // immediately; the constructor's initial assignment does not call LoadStatsAsync,
                // so stats are loaded here only when this command runs.
                await NavigateAsync(async () =>
                {
                    CurrentView = _dashboardVm;
                    await _dashboardVm.LoadStatsAsync();
                }, "اللوحة الرئيسية");
            });

            // POS and the other synchronous sections only switch CurrentView; no load method is
            // called, so the section shows whatever state its view model already holds.
            ShowPosCommand = new RelayCommand(_ =>
            {
                Navigate(() => CurrentView = _posVm, "نقطة البيع");
            });

            ShowProductsCommand = new RelayCommand(_ =>
            {
                Navigate(() => CurrentView = _productsVm, "المنتجات");
            });

            ShowCategoriesCommand = new RelayCommand(_ =>
            {
                Navigate(() => CurrentView = _categoriesVm, "الأصناف");
            });

            ShowInventoryCommand = new RelayCommand(_ =>
            {
                Navigate(() => CurrentView = _inventoryVm, "المخزون");
            });

            // If LoadCustomersAsync throws, CurrentView already points at the customers view
            // model, so the section stays selected behind the error message; the same holds for
            // every NavigateAsync section.
            ShowCustomersCommand = new RelayCommand(async _ =>
            {
                await NavigateAsync(async () =>
                {
                    CurrentView = _customersVm;
                    await _customersVm.LoadCustomersAsync();
                }, "العملاء");
            });

            ShowSuppliersCommand = new RelayCommand(async _ =>
            {
                await NavigateAsync(async () =>
                {
                    CurrentView = _suppliersVm;
                    await _suppliersVm.LoadSuppliersAsync();
                }, "الموردين");
            });

            ShowExpensesCommand = new RelayCommand(async _ =>
            {
                await NavigateAsync(async () =>
                {
                    CurrentView = _expensesVm;
                    await _expensesVm.LoadExpensesAsync();
                }, "المصاريف");
            });

            ShowPurchasesCommand = new RelayCommand(async _ =>
            {
                await NavigateAsync(async () =>
                {
                    CurrentView = _purchasesVm;
                    await _purchasesVm.LoadPurchasesAsync();
                }, "المشتريات");
            });

            ShowInvoicesCommand = new RelayCommand(async _ =>
            {
                await NavigateAsync(async () =>
                {
                    CurrentView = _invoicesVm;
                    await _invoicesVm.LoadInvoicesAsync();
                }, "الفواتير");
            });

            ShowUsersCommand = new RelayCommand(_ =>
            {
                Navigate(() => CurrentView = _usersVm, "المستخدمين");
            });

            ShowReportsCommand = new RelayCommand(async _ =>
            {
                await NavigateAsync(async () =>
                {
                    CurrentView = _reportsVm;
                    await _reportsVm.LoadReportDataAsync();
                }, "التقارير");
            });

            ShowSettingsCommand = new RelayCommand(_ =>
            {
                Navigate(() => CurrentView = _settingsVm, "الإعدادات");
            });

            ShowCashDrawerCommand = new RelayCommand(_ =>
            {
                Navigate(() => CurrentView = _cashDrawerVm, "الدرج (الخزينة)");
            });

            // These readonly fields can be set after earlier commands exist because each lambda
            // reads its field only when executed, and all four are assigned before the constructor
            // returns.
            _chequeVm = chequeVm;
            _stocktakingVm = stocktakingVm;
            _accountingVm = accountingVm;
            _auditLogVm = auditLogVm;

            ShowChequesCommand = new RelayCommand(_ =>
            {
                Navigate(() => CurrentView = _chequeVm, "إدارة الشيكات");
            });

            ShowStocktakingCommand = new RelayCommand(_ =>
            {
                Navigate(() => CurrentView = _stocktakingVm, "الجرد المخزني");
            });

            ShowAccountingCommand = new RelayCommand(_ =>
            {
                Navigate(() => CurrentView = _accountingVm, "الحسابات الختامية");
            });

            ShowAuditLogCommand = new RelayCommand(_ =>
            {
                Navigate(() => CurrentView = _auditLogVm, "سجل النظام");
            });

            ShowVouchersCommand = new RelayCommand(_ =>
            {
                Navigate(() => CurrentView = _voucherVm, "سندات القبض والصرف");
            });

            ShowJournalEntryCommand = new RelayCommand(_ =>
            {
                Navigate(() => CurrentView = _journalEntryVm, "قيود اليومية اليدوية");
            });
        }

        /// <summary>
        /// Awaiting inside try means exceptions thrown after the action's first await are caught
        /// too, not only those raised before it yields; the message joins sectionName with the
        /// exception's Message.
        /// </summary>
        private async Task NavigateAsync(Func<Task> navigationAction, string sectionName)
        {
            try
            {
                await navigationAction();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"خطأ في فتح قسم {sectionName}: {ex.Message}", "خطأ في الملاحة");
            }
        }

        /// <summary>
        /// Synchronous counterpart for sections without a load step; catches any exception from the
        /// action and shows the same message format.
        /// </summary>
        private void Navigate(Action navigationAction, string sectionName)
        {
            try
            {
                navigationAction();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"خطأ في فتح قسم {sectionName}: {ex.Message}", "خطأ في الملاحة");
            }
        }

        /// <summary>
        /// Runs the three reads one after another, so store name waits on both license calls; if
        /// any call throws, the later properties keep their current values and the exception stays
        /// in the task the constructor discards.
        /// </summary>
        private async Task LoadLicenseInfoAsync()
        {
            LicenseInfo = await _licensingService.GetLicenseInfoAsync();
            RemainingDays = await _licensingService.GetRemainingLicenseDaysAsync();
            // The default text passed here matches the field's initial value.
            StoreName = await _settingsService.GetSettingAsync("StoreName", "متجري POS");
        }

        /// <summary>
        /// When App.ServiceProvider is null nothing happens, not even clearing the identity;
        /// GetRequiredService throws instead of returning null when LoginWindow cannot be resolved.
        /// </summary>
        private void Logout()
        {
            var loginWindow = App.ServiceProvider?.GetRequiredService<LoginWindow>();
            if (loginWindow != null)
            {
                // Clears the current user before the login window is shown, so permission and user
                // properties read afterwards reflect the logged-out state.
                _identityService.Logout();

                // The login window becomes MainWindow before any other window closes; under WPF's
                // OnMainWindowClose shutdown mode, closing the previous main window while it still
                // held that role would end the application.
                System.Windows.Application.Current.MainWindow = loginWindow;
                loginWindow.Show();

                // Close any other open windows
                foreach (System.Windows.Window window in System.Windows.Application.Current.Windows)
                {
                    // Skips only the login window, so every other window in the application's
                    // Windows collection is closed.
                    if (window != loginWindow)
                    {
                        window.Close();
                    }
                }
            }
        }
    }
}
