/*
 * Drives the reports screen: for the selected report type and date range it reads entities through
 * the unit of work, or through the reports service for debt aging, aggregates them into totals and
 * row collections, and publishes them for binding. Changing the report type, StartDate or EndDate
 * starts LoadReportDataAsync without awaiting it. That method clears the shared totals and
 * collections, runs the one loader that matches the report type, then rebuilds the six-month
 * chart. Each loader computes its results first and assigns the bound properties inside
 * Dispatcher.Invoke. Export and print read whatever the collections hold, so they reflect the last
 * completed load.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;
using Welredex.Application.Interfaces;
using Microsoft.Win32;
using Serilog;
using Welredex.Application.Services;
using Welredex.WPF.Services;

namespace Welredex.WPF.ViewModels;

/// <summary>
/// View model for the reports screen; the summary totals are shared by all report types, so what a
/// given total means depends on which loader last filled it.
/// </summary>
public class ReportsViewModel : ViewModelBase
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IExportService _exportService;
    private readonly SettingsService _settingsService;
    private readonly ILegacyImportService _importService;
    /// <summary>
    /// Besides supplying CurrencySymbol, this instance raises the change notifications that the
    /// constructor relays to the view.
    /// </summary>
    private readonly SystemSettings _systemSettings;
    private readonly PrintService _printService;
    private readonly ReportsService _reportsService;
    /// <summary>
    /// Read straight from the settings object; the constructor forwards that object's
    /// CurrencySymbol changes, so bound views refresh without this class storing its own copy.
    /// </summary>
    public string CurrencySymbol => _systemSettings.CurrencySymbol;

    public ReportsViewModel(
        IUnitOfWork unitOfWork, 
        IExportService exportService, 
        SettingsService settingsService, 
        ILegacyImportService importService,
        SystemSettings systemSettings,
        PrintService printService,
        ReportsService reportsService)
    {
        _unitOfWork = unitOfWork;
        _exportService = exportService;
        _settingsService = settingsService;
        _importService = importService;
        _systemSettings = systemSettings;
        _printService = printService;
        _reportsService = reportsService;
        
        // Only a CurrencySymbol change is relayed; changes to other settings properties are
        // ignored here.
        _systemSettings.PropertyChanged += (s, e) => 
        {
            if (e.PropertyName == nameof(_systemSettings.CurrencySymbol))
                OnPropertyChanged(nameof(CurrencySymbol));
        };

        // Each async command body catches its own exceptions, except the import dialog step, so
        // failures are logged or shown inside the method rather than escaping the command.
        ExportExcelCommand = new RelayCommand(async _ => await ExportToExcel());
        ImportLegacyDataCommand = new RelayCommand(async _ => await ImportLegacyData());
        ChangeReportCommand = new RelayCommand(o => 
        {
            // Parameters that are not a ReportType value, such as a plain string from markup, are
            // ignored and leave the selection unchanged.
            if (o is ReportType type) SelectedReportType = type;
        });
        PrintReportCommand = new RelayCommand(async _ => await PrintReport());
        
        // The first load starts without being awaited, so the constructor returns before any data
        // arrives; errors are handled inside LoadReportDataAsync.
        _ = LoadReportDataAsync();
    }

    /// <summary>
    /// Each value has exactly one loader case in LoadReportDataAsync; printing and exporting each
    /// handle only a subset of the values.
    /// </summary>
    public enum ReportType { Sales, Profits, BestSellers, Inventory, CustomersBalance, SuppliersBalance, Zakat, Shifts, DebtAging, TrialBalance }
    private ReportType _selectedReportType = ReportType.Sales;
    public ReportType SelectedReportType
    {
        get => _selectedReportType;
        set 
        { 
            // The dependent visibility flags and the title are computed properties, so they are
            // raised by hand here; a reload is started only when SetProperty reports an actual
            // change.
            if (SetProperty(ref _selectedReportType, value)) 
            { 
                OnPropertyChanged(nameof(ReportTitle));
                OnPropertyChanged(nameof(ShowSalesGrid));
                OnPropertyChanged(nameof(ShowProfitsGrid));
                OnPropertyChanged(nameof(ShowBestSellersGrid));
                OnPropertyChanged(nameof(ShowInventoryGrid));
                OnPropertyChanged(nameof(ShowCustomersBalanceGrid));
                OnPropertyChanged(nameof(ShowSuppliersBalanceGrid));
                OnPropertyChanged(nameof(ShowZakatReport));
                OnPropertyChanged(nameof(ShowSalesSummary));
                OnPropertyChanged(nameof(ShowPerformanceChart));
                OnPropertyChanged(nameof(ShowShiftsGrid));
                OnPropertyChanged(nameof(ShowDebtAgingGrid));
                OnPropertyChanged(nameof(ShowTrialBalanceGrid));
                _ = LoadReportDataAsync(); 
            } 
        }
    }

    /// <summary>
    /// Also used by PrintReport as the printed title; the default arm is only reached for a numeric
    /// value outside the defined members.
    /// </summary>
    public string ReportTitle => SelectedReportType switch
    {
        ReportType.Sales => "تقرير المبيعات",
        ReportType.Profits => "تقرير الأرباح",
        ReportType.BestSellers => "المنتجات الأكثر مبيعاً",
        ReportType.Inventory => "تقرير المخزون",
        ReportType.CustomersBalance => "أرصدة العملاء",
        ReportType.SuppliersBalance => "أرصدة الموردين",
        ReportType.Zakat => "حساب الزكاة",
        ReportType.Shifts => "سجل الورديات",
        ReportType.DebtAging => "أعمار الديون",
        ReportType.TrialBalance => "ميزان المراجعة",
        _ => "تقرير"
    };

    public bool ShowSalesGrid => SelectedReportType == ReportType.Sales;
    public bool ShowProfitsGrid => SelectedReportType == ReportType.Profits;
    public bool ShowBestSellersGrid => SelectedReportType == ReportType.BestSellers;
    public bool ShowInventoryGrid => SelectedReportType == ReportType.Inventory;
    public bool ShowCustomersBalanceGrid => SelectedReportType == ReportType.CustomersBalance;
    public bool ShowSuppliersBalanceGrid => SelectedReportType == ReportType.SuppliersBalance;
    /// <summary>
    /// The summary panel is also shown for BestSellers because that loader fills RecentSales and
    /// runs CalculateSalesSummary as well.
    /// </summary>
    public bool ShowSalesSummary => SelectedReportType == ReportType.Sales || SelectedReportType == ReportType.BestSellers;
    public bool ShowZakatReport => SelectedReportType == ReportType.Zakat;

    private ObservableCollection<Sale> _recentSales = new();
    public ObservableCollection<Sale> RecentSales { get => _recentSales; set => SetProperty(ref _recentSales, value); }
    
    /// <summary>
    /// Defaults to the last 30 days; loaders take only the .Date part, so the time of day here has
    /// no effect.
    /// </summary>
    private DateTime _startDate = DateTime.Now.AddDays(-30);
    public DateTime StartDate 
    { 
        get => _startDate; 
        // Each change triggers its own reload, so setting both dates one after the other starts
        // two loads.
        set { if (SetProperty(ref _startDate, value)) _ = LoadReportDataAsync(); }
    }
    private DateTime _endDate = DateTime.Now;
    public DateTime EndDate 
    { 
        get => _endDate; 
        set { if (SetProperty(ref _endDate, value)) _ = LoadReportDataAsync(); }
    }

    private ObservableCollection<BestSellerItem> _bestSellers = new();
    public ObservableCollection<BestSellerItem> BestSellers { get => _bestSellers; set => SetProperty(ref _bestSellers, value); }
    
    private ObservableCollection<InventoryItem> _inventoryItems = new();
    public ObservableCollection<InventoryItem> InventoryItems { get => _inventoryItems; set => SetProperty(ref _inventoryItems, value); }
    
    private ObservableCollection<CustomerBalanceItem> _customerBalances = new();
    public ObservableCollection<CustomerBalanceItem> CustomerBalances { get => _customerBalances; set => SetProperty(ref _customerBalances, value); }
    
    private ObservableCollection<SupplierBalanceItem> _supplierBalances = new();
    public ObservableCollection<SupplierBalanceItem> SupplierBalances { get => _supplierBalances; set => SetProperty(ref _supplierBalances, value); }
    
    private ObservableCollection<ProfitReportItem> _profitItems = new();
    public ObservableCollection<ProfitReportItem> ProfitItems { get => _profitItems; set => SetProperty(ref _profitItems, value); }

    private ObservableCollection<CashDrawerSession> _shifts = new();
    public ObservableCollection<CashDrawerSession> Shifts { get => _shifts; set => SetProperty(ref _shifts, value); }
    
    private ObservableCollection<DebtAgingItem> _debtAging = new();
    public ObservableCollection<DebtAgingItem> DebtAging { get => _debtAging; set => SetProperty(ref _debtAging, value); }

    private ObservableCollection<TrialBalanceItem> _trialBalanceItems = new();
    public ObservableCollection<TrialBalanceItem> TrialBalanceItems { get => _trialBalanceItems; set => SetProperty(ref _trialBalanceItems, value); }

    public bool ShowShiftsGrid => SelectedReportType == ReportType.Shifts;
    public bool ShowDebtAgingGrid => SelectedReportType == ReportType.DebtAging;
    public bool ShowTrialBalanceGrid => SelectedReportType == ReportType.TrialBalance;
    /// <summary>
    /// The chart is shown only for Sales and Profits, but MonthlyPerformance is rebuilt after every
    /// load whatever the report type.
    /// </summary>
    public bool ShowPerformanceChart => SelectedReportType == ReportType.Sales || SelectedReportType == ReportType.Profits;

    /// <summary>
    /// Backing fields for the summary cards; TotalCreditSales is reused with different meanings by
    /// the customers-balance, zakat and debt-aging loaders.
    /// </summary>
    private decimal _totalReturns;
    private decimal _totalNetSales;
    private decimal _totalCashSales;
    private decimal _totalCreditSales;
    private decimal _totalTax;
    private decimal _totalProfit;
    private decimal _totalCost;
    private decimal _totalExpenses;
    private decimal _netProfit;
    private decimal _profitMargin;
    private decimal _zakatAmount;
    private decimal _totalInventoryValue;
    private decimal _totalZakatAssets;
    private int _lowStockCount;

    public decimal TotalReturns { get => _totalReturns; set => SetProperty(ref _totalReturns, value); }
    public decimal TotalNetSales { get => _totalNetSales; set => SetProperty(ref _totalNetSales, value); }
    public decimal TotalCashSales { get => _totalCashSales; set => SetProperty(ref _totalCashSales, value); }
    public decimal TotalCreditSales { get => _totalCreditSales; set => SetProperty(ref _totalCreditSales, value); }
    public decimal TotalTax { get => _totalTax; set => SetProperty(ref _totalTax, value); }
    public decimal TotalProfit { get => _totalProfit; set => SetProperty(ref _totalProfit, value); }
    public decimal TotalCost { get => _totalCost; set => SetProperty(ref _totalCost, value); }
    public decimal TotalExpenses { get => _totalExpenses; set => SetProperty(ref _totalExpenses, value); }
    public decimal NetProfit { get => _netProfit; set => SetProperty(ref _netProfit, value); }
    public decimal ProfitMargin { get => _profitMargin; set => SetProperty(ref _profitMargin, value); }
    public decimal ZakatAmount { get => _zakatAmount; set => SetProperty(ref _zakatAmount, value); }
    public decimal TotalInventoryValue { get => _totalInventoryValue; set => SetProperty(ref _totalInventoryValue, value); }
    public decimal TotalZakatAssets { get => _totalZakatAssets; set => SetProperty(ref _totalZakatAssets, value); }
    public int LowStockCount { get => _lowStockCount; set => SetProperty(ref _lowStockCount, value); }

    // Commands
    public ICommand ExportExcelCommand { get; }
    public ICommand ImportLegacyDataCommand { get; }
    public ICommand ChangeReportCommand { get; }
    public ICommand PrintReportCommand { get; }

    /// <summary>
    /// Get-only, so it is cleared and refilled in place on the dispatcher rather than replaced like
    /// the other collections.
    /// </summary>
    public ObservableCollection<ChartPoint> MonthlyPerformance { get; } = new();

    /// <summary>
    /// Zeroes the totals and empties the current collections in place before a load, so a newly
    /// chosen report does not briefly show the previous report's numbers; the collections are
    /// bound, so this runs through the dispatcher.
    /// </summary>
    private void ClearSummaryStats()
    {
        TotalNetSales = 0;
        TotalCashSales = 0;
        TotalCreditSales = 0;
        TotalTax = 0;
        TotalProfit = 0;
        TotalCost = 0;
        TotalExpenses = 0;
        NetProfit = 0;
        ProfitMargin = 0;
        ZakatAmount = 0;
        TotalInventoryValue = 0;
        RecentSales.Clear();
        BestSellers.Clear();
        InventoryItems.Clear();
        CustomerBalances.Clear();
        SupplierBalances.Clear();
        ProfitItems.Clear();
        Shifts.Clear();
        TrialBalanceItems.Clear();
    }

    public async Task LoadReportDataAsync()
    {
        try
        {
            // Dispatcher.Invoke is synchronous, so the clearing finishes before the selected
            // loader begins assigning new values.
            System.Windows.Application.Current.Dispatcher.Invoke(ClearSummaryStats);

            switch (SelectedReportType)
            {
                case ReportType.Sales: await LoadSalesReportAsync(); break;
                case ReportType.Profits: await LoadProfitsReportAsync(); break;
                case ReportType.BestSellers: await LoadBestSellersReportAsync(); break;
                case ReportType.Inventory: await LoadInventoryReportAsync(); break;
                case ReportType.CustomersBalance: await LoadCustomersBalanceReportAsync(); break;
                case ReportType.SuppliersBalance: await LoadSuppliersBalanceReportAsync(); break;
                case ReportType.Zakat: await LoadZakatReportAsync(); break;
                case ReportType.Shifts: await LoadShiftsReportAsync(); break;
                case ReportType.DebtAging: await LoadDebtAgingReportAsync(); break;
                case ReportType.TrialBalance: await LoadTrialBalanceReportAsync(); break;
            }

            // Runs after every report and ignores the date range; the chart always covers the
            // current month and the five before it.
            await CalculateMonthlyPerformance();
        }
        catch (Exception ex)
        {
            // The callers discard this task, so this catch is where loader and chart failures
            // surface: logged through Serilog and shown in a message box.
            Log.Error(ex, "Error loading reports");
            System.Windows.Application.Current.Dispatcher.Invoke(() => 
                MessageBox.Show($"خطأ في تحميل التقارير: {ex.Message}", "خطأ"));
        }
    }
 
    private async Task LoadSalesReportAsync()
    {
        // All sales are fetched with their payments, and the date filter is applied in memory
        // afterwards.
        var sales = await _unitOfWork.Repository<Sale>().GetWithIncludesAsync("Payments");
        
        // The window starts at local midnight of StartDate and ends exclusively at local midnight
        // after EndDate, both converted to UTC; if both dates fall on the same day, that whole
        // local day is included.
        var startUtc = StartDate.Date.ToUniversalTime();
        var endUtc = EndDate.Date.AddDays(1).ToUniversalTime();

        // SaleDate is compared as a UTC value against the converted bounds, and rows are shown
        // newest first.
        var filteredSales = sales.Where(s => s.SaleDate >= startUtc && s.SaleDate < endUtc)
            .OrderByDescending(s => s.SaleDate)
            .ToList();

        // CalculateSalesSummary reads RecentSales, so it must run after the assignment, inside the
        // same Invoke.
        System.Windows.Application.Current.Dispatcher.Invoke(() => 
        {
            RecentSales = new ObservableCollection<Sale>(filteredSales);
            CalculateSalesSummary();
        });
    }

    /// <summary>
    /// Voided sales count only toward returns. Example: active sales of 100, 50 and -30 plus a
    /// voided sale of 40 give TotalReturns = 30 + 40 = 70 and TotalNetSales = 120. Cash totals
    /// include Cash and Bank payments, credit totals include OnCredit payments, and a null Payments
    /// list counts as empty.
    /// </summary>
    private void CalculateSalesSummary()
    {
        var activeSales = RecentSales.Where(s => !s.IsVoided).ToList();
        var reverseSales = RecentSales.Where(s => s.IsVoided).ToList();

        // An active sale with a negative FinalAmount is treated as a refund; its absolute value is
        // added to the voided totals.
        var fullRefundsNet = activeSales.Where(s => s.FinalAmount < 0).Sum(s => s.FinalAmount);
        var reversalSalesTotal = reverseSales.Sum(s => s.FinalAmount);
        
        TotalReturns = Math.Abs(fullRefundsNet) + reversalSalesTotal;
        
        TotalNetSales = activeSales.Sum(s => s.FinalAmount);

        TotalCashSales = activeSales.SelectMany(s => s.Payments ?? new List<Payment>())
            .Where(p => p.Method == PaymentMethod.Cash || p.Method == PaymentMethod.Bank)
            .Sum(p => p.Amount);

        TotalCreditSales = activeSales.SelectMany(s => s.Payments ?? new List<Payment>())
            .Where(p => p.Method == PaymentMethod.OnCredit)
            .Sum(p => p.Amount);

        TotalTax = activeSales.Sum(s => s.TaxAmount);
    }

    /// <summary>
    /// For each non-voided sale in range, revenue is TotalAmount minus DiscountAmount, with tax
    /// carried as a separate column and not subtracted. Item cost uses the line's CostPrice when it
    /// is positive, otherwise the product's CostPrice, otherwise 0. Example: quantity 3, line cost
    /// 0 and product cost 4 give a cost of 12.
    /// </summary>
    private async Task LoadProfitsReportAsync()
    {
        var sales = await _unitOfWork.Repository<Sale>().GetWithIncludesAsync("Items", "Items.Product");
        var expenses = await _unitOfWork.Repository<Expense>().GetAllAsync();
        
        var startUtc = StartDate.Date.ToUniversalTime();
        var endUtc = EndDate.Date.AddDays(1).ToUniversalTime();

        var filteredSales = sales.Where(s => s.SaleDate >= startUtc && s.SaleDate < endUtc && !s.IsVoided).ToList();
        var profitItems = new List<ProfitReportItem>();
        decimal totalRevenue = 0, totalCost = 0;
        
        foreach (var sale in filteredSales)
        {
            var revenue = sale.TotalAmount - sale.DiscountAmount;
            var cost = sale.Items?.Sum(i =>
            {
                var itemCost = i.CostPrice > 0 ? i.CostPrice : (i.Product?.CostPrice ?? 0);
                return itemCost * i.Quantity;
            }) ?? 0;
            
            // Per-sale margin divides by the absolute revenue so a return keeps its sign. Example:
            // revenue -50 and cost -30 give a profit of -20 and a margin of -40.
            var profit = revenue - cost;
            
            totalRevenue += revenue;
            totalCost += cost;
            
            profitItems.Add(new ProfitReportItem
            {
                Date = sale.SaleDate.ToLocalTime(),
                InvoiceNumber = sale.InvoiceNumber,
                Revenue = revenue,
                Tax = sale.TaxAmount,
                Cost = cost,
                Profit = profit,
                Margin = revenue != 0 ? (profit / Math.Abs(revenue)) * 100 : 0
            });
        }
        
        // Expenses use the same UTC bounds and are subtracted after gross profit. Example: revenue
        // 1000, cost 600 and expenses 150 give TotalProfit 400, NetProfit 250 and ProfitMargin 40;
        // the overall margin stays 0 unless total revenue is positive.
        var filteredExpenses = expenses.Where(e => e.Date >= startUtc && e.Date < endUtc).ToList();
        var totalExpenses = filteredExpenses.Sum(e => e.Amount);

        System.Windows.Application.Current.Dispatcher.Invoke(() => 
        {
            // Rows are ordered newest first by their local date.
            ProfitItems = new ObservableCollection<ProfitReportItem>(profitItems.OrderByDescending(p => p.Date));
            TotalNetSales = totalRevenue;
            TotalCost = totalCost;
            TotalProfit = totalRevenue - totalCost;
            TotalExpenses = totalExpenses;
            NetProfit = TotalProfit - totalExpenses;
            ProfitMargin = totalRevenue > 0 ? (TotalProfit / totalRevenue) * 100 : 0;
        });
    }

    /// <summary>
    /// Loads items, products and payments so the same result can fill both the ranking and the
    /// sales summary. Items without a Product are skipped and the rest are grouped by ProductId,
    /// with name and barcode taken from the first item. Example: line quantities 5, 2 and -1 give
    /// QuantitySold 7 and QuantityReturned 1, while revenue and profit include the returned line.
    /// </summary>
    private async Task LoadBestSellersReportAsync()
    {
        var sales = await _unitOfWork.Repository<Sale>().GetWithIncludesAsync("Items", "Items.Product", "Payments");
        
        var startUtc = StartDate.Date.ToUniversalTime();
        var endUtc = EndDate.Date.AddDays(1).ToUniversalTime();

        var filteredSales = sales.Where(s => s.SaleDate >= startUtc && s.SaleDate < endUtc && !s.IsVoided).ToList();

        var productSales = filteredSales.SelectMany(s => s.Items ?? new List<SaleItem>())
            .Where(i => i.Product != null)
            .GroupBy(i => i.ProductId)
            .Select(g => new BestSellerItem
            {
                ProductName = g.First().Product?.NameAr ?? "غير معروف",
                Barcode = g.First().Product?.Barcode ?? "",
                QuantitySold = g.Where(i => i.Quantity > 0).Sum(i => i.Quantity),
                QuantityReturned = Math.Abs(g.Where(i => i.Quantity < 0).Sum(i => i.Quantity)),
                TotalRevenue = g.Sum(i => i.Total),
                TotalProfit = g.Sum(i => 
                {
                    var totalRevenue = i.Total;
                    // Uses the same cost fallback as the profits report: the line's CostPrice,
                    // then the product's, then 0.
                    var itemCost = i.CostPrice > 0 ? i.CostPrice : (i.Product?.CostPrice ?? 0);
                    var totalCost = itemCost * i.Quantity;
                    return totalRevenue - totalCost;
                })
            })
            .OrderByDescending(p => p.QuantitySold)
            .Take(50)
            .ToList();

        // Returns and net sales are computed from the same filtered sales that produced the
        // ranking, keeping the summary panel consistent with the top 50 list.
        System.Windows.Application.Current.Dispatcher.Invoke(() => 
        {
            RecentSales = new ObservableCollection<Sale>(filteredSales);
            CalculateSalesSummary();
            BestSellers = new ObservableCollection<BestSellerItem>(productSales);
        });
    }

    /// <summary>
    /// Lists every product sorted by Arabic name, with display defaults when barcode, category or
    /// unit is missing. Stock is valued at cost price, and the low-stock count relies on each
    /// product's own IsLowStock flag.
    /// </summary>
    private async Task LoadInventoryReportAsync()
    {
        var products = await _unitOfWork.Repository<Product>().GetWithIncludesAsync("Category");
        
        var inventoryItems = products.OrderBy(p => p.NameAr).Select(p => new InventoryItem
        {
            ProductName = p.NameAr,
            Barcode = p.Barcode ?? "",
            Category = p.Category?.NameAr ?? "بدون تصنيف",
            StockQuantity = p.StockQuantity,
            UnitOfMeasure = p.UnitOfMeasure ?? "حبة",
            PiecesPerUnit = p.PiecesPerUnit,
            CostPrice = p.CostPrice,
            SalePrice = p.Price,
            TotalValue = p.StockQuantity * p.CostPrice,
            MinimumStock = p.MinimumStockLevel,
            IsLowStock = p.IsLowStock
        }).ToList();

        System.Windows.Application.Current.Dispatcher.Invoke(() => 
        {
            InventoryItems = new ObservableCollection<InventoryItem>(inventoryItems);
            TotalInventoryValue = inventoryItems.Sum(i => i.TotalValue);
            LowStockCount = inventoryItems.Count(i => i.IsLowStock);
        });
    }

    /// <summary>
    /// For each customer, purchases are the sum of FinalAmount over their non-voided sales and paid
    /// is the sum of payments that are not OnCredit. Example: a 500 sale paid with 300 Cash and 200
    /// OnCredit gives a balance of 200. Every customer scans the full sales list.
    /// </summary>
    private async Task LoadCustomersBalanceReportAsync()
    {
        var customers = await _unitOfWork.Repository<Customer>().GetAllAsync();
        var sales = await _unitOfWork.Repository<Sale>().GetWithIncludesAsync("Payments");

        var customerBalances = customers.Select(c => 
        {
            var customerSales = sales.Where(s => s.CustomerId == c.Id && !s.IsVoided).ToList();
            var totalPurchases = customerSales.Sum(s => s.FinalAmount);
            var totalPaid = customerSales.SelectMany(s => s.Payments ?? new List<Payment>())
                            .Where(p => p.Method != PaymentMethod.OnCredit)
                            .Sum(p => p.Amount);
            var balance = totalPurchases - totalPaid;

            return new CustomerBalanceItem
            {
                CustomerName = c.Name,
                Phone = c.Phone ?? "",
                TotalPurchases = totalPurchases,
                TotalPaid = totalPaid,
                Balance = balance,
                LastPurchase = customerSales.Any() ? customerSales.Max(s => s.SaleDate).ToLocalTime() : null
            };
        })
        .Where(c => c.Balance != 0 || c.TotalPurchases > 0)
        .OrderByDescending(c => Math.Abs(c.Balance))
        .ToList();

        System.Windows.Application.Current.Dispatcher.Invoke(() => 
        {
            CustomerBalances = new ObservableCollection<CustomerBalanceItem>(customerBalances);
            // Here TotalCreditSales holds the sum of positive balances only, so credit balances do
            // not reduce it.
            TotalCreditSales = customerBalances.Where(c => c.Balance > 0).Sum(c => c.Balance);
        });
    }

    /// <summary>
    /// The supplier balance is each purchase's TotalAmount minus PaidAmount, summed per supplier,
    /// then filtered and ordered the same way as customer balances; dates are not filtered.
    /// </summary>
    private async Task LoadSuppliersBalanceReportAsync()
    {
        var suppliers = await _unitOfWork.Repository<Supplier>().GetAllAsync();
        var purchases = await _unitOfWork.Repository<Purchase>().GetAllAsync();

        var supplierBalances = suppliers.Select(s => 
        {
            var supplierPurchases = purchases.Where(p => p.SupplierId == s.Id).ToList();
            var totalPurchases = supplierPurchases.Sum(p => p.TotalAmount);
            var totalPaid = supplierPurchases.Sum(p => p.PaidAmount);
            var balance = totalPurchases - totalPaid;

            return new SupplierBalanceItem
            {
                SupplierName = s.Name,
                Phone = s.Phone ?? "",
                TotalPurchases = totalPurchases,
                TotalPaid = totalPaid,
                Balance = balance,
                LastPurchase = supplierPurchases.Any() ? supplierPurchases.Max(p => p.PurchaseDate).ToLocalTime() : null
            };
        })
        .Where(s => s.Balance != 0 || s.TotalPurchases > 0)
        .OrderByDescending(s => Math.Abs(s.Balance))
        .ToList();

        System.Windows.Application.Current.Dispatcher.Invoke(() => 
        {
            SupplierBalances = new ObservableCollection<SupplierBalanceItem>(supplierBalances);
        });
    }

    /// <summary>
    /// Uses stored values rather than recomputing balances: stock at cost, plus customers'
    /// CurrentDebt, minus suppliers' Balance, floored at zero, times 2.5 percent. Example: 8000 +
    /// 3000 - 1000 = 10000 net, giving zakat of 250. The date range is ignored.
    /// </summary>
    private async Task LoadZakatReportAsync()
    {
        var products = await _unitOfWork.Repository<Product>().GetAllAsync();
        var totalInventoryValue = products.Sum(p => p.StockQuantity * p.CostPrice);
        
        var customers = await _unitOfWork.Repository<Customer>().GetAllAsync();
        var totalAssetsDebts = customers.Sum(c => c.CurrentDebt);
        
        var suppliers = await _unitOfWork.Repository<Supplier>().GetAllAsync();
        var totalLiabilities = suppliers.Sum(s => s.Balance);

        var totalNetAssets = totalInventoryValue + totalAssetsDebts - totalLiabilities;
        var zakatRate = 0.025m;

        System.Windows.Application.Current.Dispatcher.Invoke(() => 
        {
            TotalInventoryValue = totalInventoryValue;
            // TotalCreditSales is reused to show the customer debts counted as assets.
            TotalCreditSales = totalAssetsDebts; 
            TotalZakatAssets = Math.Max(0, totalNetAssets);
            ZakatAmount = TotalZakatAssets * zakatRate;
        });
    }

    /// <summary>
    /// Builds six monthly points, oldest first, from sales that are not voided, comparing each
    /// SaleDate converted to local time against local month boundaries. Each point is added through
    /// its own dispatcher call after the collection is cleared.
    /// </summary>
    private async Task CalculateMonthlyPerformance()
    {
        var sales = await _unitOfWork.Repository<Sale>().GetAllAsync();
        var now = DateTime.Now;

        System.Windows.Application.Current.Dispatcher.Invoke(() => MonthlyPerformance.Clear());

        for (int i = 5; i >= 0; i--)
        {
            // The date variable is declared inside the loop, so each dispatched lambda captures
            // its own month for the label.
            var date = now.AddMonths(-i);
            var monthStart = new DateTime(date.Year, date.Month, 1);
            var monthEnd = monthStart.AddMonths(1);

            var amount = sales.Where(s => s.SaleDate.ToLocalTime() >= monthStart && s.SaleDate.ToLocalTime() < monthEnd && !s.IsVoided)
                              .Sum(s => s.FinalAmount);

            System.Windows.Application.Current.Dispatcher.Invoke(() => 
            {
                MonthlyPerformance.Add(new ChartPoint 
                { 
                    Label = date.ToString("MMMM", new System.Globalization.CultureInfo("ar")), 
                    Value = (double)amount 
                });
            });
        }
    }

    /// <summary>
    /// Writes the current collection for the selected report to an .xlsx file whose name carries
    /// the report type and a timestamp; a cancelled dialog does nothing.
    /// </summary>
    private async Task ExportToExcel()
    {
        try
        {
            SaveFileDialog dialog = new SaveFileDialog
            {
                Filter = "Excel Files (*.xlsx)|*.xlsx",
                FileName = $"Report_{SelectedReportType}_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
            };

            if (dialog.ShowDialog() == true)
            {
                // Each arm projects rows to an anonymous type that picks the exported columns;
                // Zakat has no arm, so it falls to null and shows the warning below.
                object? dataToExport = SelectedReportType switch
                {
                    ReportType.Sales => RecentSales.Select(s => new { s.InvoiceNumber, Date = s.SaleDate.ToString("yyyy/MM/dd HH:mm"), s.FinalAmount, Status = s.IsVoided ? "ملغي" : "مكتمل" }),
                    ReportType.Profits => ProfitItems.Select(p => new { Date = p.Date.ToString("yyyy/MM/dd"), p.InvoiceNumber, p.Revenue, p.Cost, p.Profit, p.Margin }),
                    ReportType.BestSellers => BestSellers.Select(b => new { b.ProductName, b.Barcode, b.QuantitySold, b.TotalRevenue, b.TotalProfit }),
                    ReportType.Inventory => InventoryItems.Select(i => new { i.ProductName, i.Barcode, i.Category, i.StockQuantity, i.CostPrice, i.SalePrice, i.TotalValue }),
                    ReportType.CustomersBalance => CustomerBalances.Select(c => new { c.CustomerName, c.Phone, c.TotalPurchases, c.TotalPaid, c.Balance }),
                    ReportType.SuppliersBalance => SupplierBalances.Select(s => new { s.SupplierName, s.Phone, s.TotalPurchases, s.TotalPaid, s.Balance }),
                    ReportType.Shifts => Shifts.Select(sh => new { UserName = sh.User?.FullName, StartTime = sh.StartTime.ToString("yyyy/MM/dd HH:mm"), EndTime = sh.EndTime?.ToString("yyyy/MM/dd HH:mm"), sh.OpeningBalance, sh.ActualCash, sh.Difference }),
                    ReportType.TrialBalance => TrialBalanceItems.Select(t => new { t.Code, t.AccountName, t.Debit, t.Credit, t.Balance }),
                    ReportType.DebtAging => DebtAging.Select(d => new { d.CustomerName, d.Phone, d.Days0To30, d.Days31To60, d.Days61To90, d.Over90Days, d.TotalDebt }),
                    _ => null
                };

                if (dataToExport == null) { MessageBox.Show("لا يمكن تصدير هذا التقرير", "تنبيه"); return; }

                // dataToExport is typed as object, so it is cast to the non-generic IEnumerable
                // and materialized into a list before it is handed to the export service.
                var objectList = ((System.Collections.IEnumerable)dataToExport).Cast<object>().ToList();
                await _exportService.ExportToExcelAsync(objectList, dialog.FileName, SelectedReportType.ToString());
                MessageBox.Show("تم تصدير التقرير بنجاح", "نجاح");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error exporting report");
            MessageBox.Show($"خطأ في التصدير: {ex.Message}", "خطأ");
        }
    }

    /// <summary>
    /// Sends the selected report's rows to the print service together with parallel header and
    /// field arrays. Each field string names a property on the row type, and its header sits at the
    /// same index.
    /// </summary>
    private async Task PrintReport()
    {
        try
        {
            var title = ReportTitle;
            string[] headers, fields;
            switch (SelectedReportType)
            {
                case ReportType.Sales:
                    headers = new[] { "رقم الفاتورة", "التاريخ", "المجموع" };
                    fields = new[] { "InvoiceNumber", "SaleDate", "FinalAmount" };
                    break;
                case ReportType.Profits:
                    headers = new[] { "التاريخ", "رقم الفاتورة", "الإيراد", "الربح" };
                    fields = new[] { "Date", "InvoiceNumber", "Revenue", "Profit" };
                    break;
                case ReportType.Inventory:
                    headers = new[] { "المنتج", "الكمية", "السعر", "القيمة" };
                    fields = new[] { "ProductName", "StockQuantity", "SalePrice", "TotalValue" };
                    break;
                case ReportType.CustomersBalance:
                    headers = new[] { "العميل", "المشتريات", "الرصيد" };
                    fields = new[] { "CustomerName", "TotalPurchases", "Balance" };
                    break;
                case ReportType.SuppliersBalance:
                    headers = new[] { "المورد", "المشتريات", "الرصيد" };
                    fields = new[] { "SupplierName", "TotalPurchases", "Balance" };
                    break;
                case ReportType.TrialBalance:
                    headers = new[] { "الكود", "الحساب", "مدين", "دائن", "الرصيد" };
                    fields = new[] { "Code", "AccountName", "Debit", "Credit", "Balance" };
                    break;
                default:
                    headers = Array.Empty<string>();
                    fields = Array.Empty<string>();
                    break;
            }

            // Reports without a print layout here (BestSellers, Zakat, Shifts and DebtAging)
            // return silently without printing.
            if (fields.Length == 0) return;

            // The arms mirror the switch above, so the rows always match the chosen field names.
            IEnumerable<object> data = SelectedReportType switch
            {
                ReportType.Sales => RecentSales.Cast<object>(),
                ReportType.Profits => ProfitItems.Cast<object>(),
                ReportType.Inventory => InventoryItems.Cast<object>(),
                ReportType.CustomersBalance => CustomerBalances.Cast<object>(),
                ReportType.SuppliersBalance => SupplierBalances.Cast<object>(),
                ReportType.TrialBalance => TrialBalanceItems.Cast<object>(),
                _ => Enumerable.Empty<object>()
            };

            await _printService.PrintReportAsync(title, data, fields, headers);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error printing report");
            MessageBox.Show($"خطأ في الطباعة: {ex.Message}", "خطأ");
        }
    }

    /// <summary>
    /// Asks for a database file and passes it to the legacy import service. A false result means
    /// the service reported failure without throwing, while an exception is shown in a message box
    /// without being logged.
    /// </summary>
    private async Task ImportLegacyData()
    {
        OpenFileDialog dialog = new OpenFileDialog
        {
            Filter = "SQLite Database (*.db)|*.db|All Files (*.*)|*.*",
            Title = "اختر ملف قاعدة البيانات للبرنامج السابق"
        };

        if (dialog.ShowDialog() == true)
        {
            try
            {
                var success = await _importService.ImportFromSQLiteAsync(dialog.FileName);
                if (success)
                {
                    MessageBox.Show("تم استيراد البيانات بنجاح", "نجاح");
                    // After a successful import the current report is reloaded without being
                    // awaited, so the view picks up the imported data.
                    _ = LoadReportDataAsync();
                }
                else
                {
                    MessageBox.Show("فشل استيراد البيانات. يرجى التأكد من توافق الملف.", "خطأ");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"خطأ أثناء الاستيراد: {ex.Message}", "خطأ");
            }
        }
    }

    /// <summary>
    /// Sessions are filtered by StartTime only, using the same local-day window converted to UTC,
    /// and shown newest first with the user included for the name column.
    /// </summary>
    private async Task LoadShiftsReportAsync()
    {
        var shifts = await _unitOfWork.Repository<CashDrawerSession>().GetWithIncludesAsync("User");
        var startUtc = StartDate.Date.ToUniversalTime();
        var endUtc = EndDate.Date.AddDays(1).ToUniversalTime();

        var filteredShifts = shifts
            .Where(s => s.StartTime >= startUtc && s.StartTime < endUtc)
            .OrderByDescending(s => s.StartTime)
            .ToList();

        System.Windows.Application.Current.Dispatcher.Invoke(() => 
        {
            Shifts = new ObservableCollection<CashDrawerSession>(filteredShifts);
        });
    }

    /// <summary>
    /// Aging buckets come from the reports service and do not depend on the selected dates;
    /// TotalCreditSales is reused as the sum of all rows' TotalDebt.
    /// </summary>
    private async Task LoadDebtAgingReportAsync()
    {
        var aging = await _reportsService.GetDebtAgingAsync();
        
        System.Windows.Application.Current.Dispatcher.Invoke(() => 
        {
            DebtAging = new ObservableCollection<DebtAgingItem>(aging.OrderByDescending(x => x.TotalDebt));
            TotalCreditSales = aging.Sum(x => x.TotalDebt);
        });
    }

    /// <summary>
    /// Builds a trial balance from each account's stored Balance, ordered by Code: a positive
    /// balance goes to Debit and a negative one to Credit as its absolute value. Example: a balance
    /// of -250 gives Debit 0 and Credit 250. IsGroup is passed through for the view.
    /// </summary>
    private async Task LoadTrialBalanceReportAsync()
    {
        var accounts = await _unitOfWork.Repository<Account>().GetAllAsync();
        
        var trialBalance = accounts.OrderBy(a => a.Code).Select(a => new TrialBalanceItem
        {
            Code = a.Code,
            AccountName = a.Name,
            Debit = a.Balance > 0 ? a.Balance : 0,
            Credit = a.Balance < 0 ? Math.Abs(a.Balance) : 0,
            Balance = a.Balance,
            IsGroup = a.IsGroup
        }).ToList();

        System.Windows.Application.Current.Dispatcher.Invoke(() => 
        {
            TrialBalanceItems = new ObservableCollection<TrialBalanceItem>(trialBalance);
        });
    }
}
