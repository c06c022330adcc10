/*
 * Builds the home dashboard figures for the current day and shows them through change-notifying
 * properties. The constructor starts `LoadStatsAsync` without awaiting it, and runs it again
 * whenever the shared settings report a new currency symbol. `LoadStatsAsync` reads sales,
 * expenses and products through the unit of work and filters them in memory. It sets today's
 * sales, invoice count, profit and the stock counters, then rebuilds the alert list, then asks the
 * AI service for a forecast. Last, it calls `LoadWeeklyPerformanceAsync` for the seven-day chart.
 * The bound collections are only changed through the WPF dispatcher. The file also holds the small
 * view model behind the expense entry dialog.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Welredex.Application.Services;
using Welredex.Domain.Interfaces;
using Welredex.WPF.Services;
using Welredex.WPF.Views;
using Serilog;

namespace Welredex.WPF.ViewModels;

public class DashboardViewModel : ViewModelBase
{
    /// <summary>
    /// Reads straight through to the shared settings, so change notification for it is raised by
    /// hand from the settings subscription in the constructor.
    /// </summary>
    public string CurrencySymbol => _systemSettings.CurrencySymbol;

    private decimal _todaySales;
    public decimal TodaySales
    {
        get => _todaySales;
        set => SetProperty(ref _todaySales, value);
    }

    private int _invoiceCount;
    public int InvoiceCount
    {
        get => _invoiceCount;
        set => SetProperty(ref _invoiceCount, value);
    }

    private decimal _todayProfit;
    public decimal TodayProfit
    {
        get => _todayProfit;
        set => SetProperty(ref _todayProfit, value);
    }

    private int _lowStockCount;
    public int LowStockCount
    {
        get => _lowStockCount;
        set => SetProperty(ref _lowStockCount, value);
    }

    private int _expiredItemsCount;
    public int ExpiredItemsCount
    {
        get => _expiredItemsCount;
        set => SetProperty(ref _expiredItemsCount, value);
    }

    private int _expiringSoonCount;
    public int ExpiringSoonCount
    {
        get => _expiringSoonCount;
        set => SetProperty(ref _expiringSoonCount, value);
    }

    private decimal _predictedSales;
    public decimal PredictedSales
    {
        get => _predictedSales;
        set => SetProperty(ref _predictedSales, value);
    }

    /// <summary>
    /// Has no setter; the same instance is cleared and refilled on each load, so bindings never
    /// need to be re-pointed.
    /// </summary>
    private ObservableCollection<string> _urgentAlerts = new();
    public ObservableCollection<string> UrgentAlerts
    {
        get => _urgentAlerts;
    }

    /// <summary>
    /// Holds seven points, oldest day first, rebuilt in place by `LoadWeeklyPerformanceAsync`.
    /// </summary>
    private ObservableCollection<ChartPoint> _weeklyPerformance = new();
    public ObservableCollection<ChartPoint> WeeklyPerformance
    {
        get => _weeklyPerformance;
    }

    private readonly IUnitOfWork _unitOfWork;
    private readonly SalesAiService _salesAiService;
    private readonly SettingsService _settingsService;
    private readonly SystemSettings _systemSettings;

    public DashboardViewModel(IUnitOfWork unitOfWork, SalesAiService salesAiService, SettingsService settingsService, SystemSettings systemSettings)
    {
        _unitOfWork = unitOfWork;
        _salesAiService = salesAiService;
        _settingsService = settingsService;
        _systemSettings = systemSettings;

        // A currency change both refreshes the symbol binding and reloads every figure, without
        // awaiting the reload.
        _systemSettings.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(SystemSettings.CurrencySymbol))
            {
                OnPropertyChanged(nameof(CurrencySymbol));
                _ = LoadStatsAsync();
            }
        };

        _ = LoadStatsAsync();
    }

    /// <summary>
    /// Any exception from a step stops the steps after it. Properties set before the failure keep
    /// their new values.
    /// </summary>
    public async Task LoadStatsAsync()
    {
        try
        {
            DateTime today = DateTime.Today;
            // `DateTime.Today` is local midnight, so the day window is local midnight to the next
            // local midnight, expressed in UTC. For example, at UTC+3 the window runs from 21:00
            // UTC of the previous date to 21:00 UTC of today.
            DateTime startUtc = today.ToUniversalTime();
            DateTime endUtc = startUtc.AddDays(1);

            // Loads every sale with its items, then keeps only non-voided sales inside the window.
            var sales = (await _unitOfWork.Repository<Domain.Entities.Sale>().GetWithIncludesAsync("Items")).Where(s => s.SaleDate >= startUtc && s.SaleDate < endUtc && !s.IsVoided).ToList();
            TodaySales = sales.Sum(s => s.FinalAmount);
            InvoiceCount = sales.Count;
            
            // Profit per sale is `TotalAmount` minus `DiscountAmount` minus the item cost. For
            // example, a total of 100, a discount of 10 and 2 items costing 30 each give 100 - 10
            // - 60 = 30.
            decimal exactProfit = 0;
            foreach (var sale in sales)
            {
                var revenue = sale.TotalAmount - sale.DiscountAmount;
                var exactCogs = 0m;
                foreach (var item in sale.Items)
                {
                    exactCogs += (item.CostPrice * item.Quantity);
                }
                exactProfit += (revenue - exactCogs);
            }

            // Expenses in the same UTC window are subtracted, so the result can be negative on a
            // day with low sales.
            var expenses = (await _unitOfWork.Repository<Domain.Entities.Expense>().GetAllAsync()).Where(e => e.Date >= startUtc && e.Date < endUtc).Sum(e => e.Amount);
            exactProfit -= expenses;

            TodayProfit = exactProfit;

            var products = (await _unitOfWork.Repository<Domain.Entities.Product>().GetWithIncludesAsync("Batches")).ToList();
            LowStockCount = products.Count(p => p.IsLowStock);
            ExpiredItemsCount = products.Count(p => p.IsExpired);
            ExpiringSoonCount = products.Count(p => p.IsExpiringSoon);

            // `Invoke` runs the block synchronously on the UI thread, as the bound collection
            // requires. At most three products per group are listed, in the order expired,
            // expiring soon, low stock. A product matching more than one group appears in each of
            // them.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                UrgentAlerts.Clear();
                foreach (var p in products.Where(p => p.IsExpired).Take(3)) UrgentAlerts.Add($"منتهي الصلاحية: {p.NameAr}");
                foreach (var p in products.Where(p => p.IsExpiringSoon).Take(3)) UrgentAlerts.Add($"ينتهي قريباً: {p.NameAr}");
                foreach (var p in products.Where(p => p.IsLowStock).Take(3)) UrgentAlerts.Add($"نقص مخزون: {p.NameAr}");
            });

            // If any earlier step threw, this line is skipped and the catch sets the forecast to
            // zero.
            PredictedSales = await _salesAiService.PredictNextMonthSalesAsync();

            // Load Weekly Performance
            await LoadWeeklyPerformanceAsync();
        }
        catch (System.Exception ex)
        {
            Log.Error(ex, "Error loading dashboard stats");
            PredictedSales = 0;
        }
    }

    /// <summary>
    /// Covers today and the six days before it. Sale times are converted to local time here, unlike
    /// the UTC window in `LoadStatsAsync`. Exceptions are not caught in this method and reach the
    /// catch in `LoadStatsAsync`.
    /// </summary>
    private async Task LoadWeeklyPerformanceAsync()
    {
        var allSales = await _unitOfWork.Repository<Domain.Entities.Sale>().GetAllAsync();
        var today = DateTime.Today;
        
        // Clear on UI thread
        System.Windows.Application.Current.Dispatcher.Invoke(() => WeeklyPerformance.Clear());

        // i counts down from 6 to 0, so points are added oldest first. If today is the 10th, the
        // points cover the 4th through the 10th, and only i == 0 gets the "today" label instead of
        // dd/MM.
        for (int i = 6; i >= 0; i--)
        {
            var date = today.AddDays(-i);
            var nextDay = date.AddDays(1);
            
            var amount = allSales
                .Where(s => s.SaleDate.ToLocalTime() >= date && s.SaleDate.ToLocalTime() < nextDay && !s.IsVoided)
                .Sum(s => s.FinalAmount);
            
            // Because `Invoke` is synchronous, the lambda reads `i`, `date` and `amount` before
            // the loop moves on.
            System.Windows.Application.Current.Dispatcher.Invoke(() => {
                WeeklyPerformance.Add(new ChartPoint
                {
                    Label = i == 0 ? "اليوم" : date.ToString("dd/MM"),
                    Value = (double)amount
                });
            });
        }
    }
}

/// <summary>
/// Holds the expense form fields with their defaults. The date defaults to the local time at
/// construction, and deducting from the drawer is on by default.
/// </summary>
public class ExpenseDialogViewModel : ViewModelBase
{
    private string _description = "مصروف جديد";
    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    private decimal _amount;
    public decimal Amount
    {
        get => _amount;
        set => SetProperty(ref _amount, value);
    }

    private string _category = "General";
    public string Category
    {
        get => _category;
        set => SetProperty(ref _category, value);
    }

    private DateTime _date = DateTime.Now;
    public DateTime Date
    {
        get => _date;
        set => SetProperty(ref _date, value);
    }

    private bool _deductFromDrawer = true;
    public bool DeductFromDrawer
    {
        get => _deductFromDrawer;
        set => SetProperty(ref _deductFromDrawer, value);
    }

    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }

    /// <summary>
    /// The hosting dialog listens for this event. `true` means the input passed validation and
    /// should be saved; `false` means the user cancelled.
    /// </summary>
    public event Action<bool>? CloseRequested;

    public ExpenseDialogViewModel()
    {
        SaveCommand = new RelayCommand(_ =>
        {
            // A blank description or an amount of zero or less shows a warning and keeps the
            // dialog open.
            if (string.IsNullOrWhiteSpace(Description) || Amount <= 0)
            {
                System.Windows.MessageBox.Show("يرجى إدخال الوصف والمبلغ بشكل صحيح", "تنبيه");
                return;
            }
            CloseRequested?.Invoke(true);
        });

        CancelCommand = new RelayCommand(_ => CloseRequested?.Invoke(false));
    }
}
