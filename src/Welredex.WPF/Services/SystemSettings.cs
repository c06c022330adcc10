/*
 * Holds the runtime settings that screens share, as bindable properties. Every setter goes through
 * ViewModelBase.SetProperty, so bound views are notified of each change. Two parameterless events,
 * raised through the two methods, let one screen tell the others that categories or products were
 * edited.
 */
using Welredex.WPF.ViewModels;

namespace Welredex.WPF.Services;

/// <summary>
/// The settings every screen reads while the program runs, with change notification.
/// </summary>
public class SystemSettings : ViewModelBase
{
    /// <summary>
    /// Initial values: the shekel symbol, no tax, an exchange rate of 1, no print preview, and
    /// automatic printing and drawer opening turned on.
    /// </summary>
    private string _currencySymbol = "₪";
    private decimal _globalTaxPercentage;
    private decimal _exchangeRate = 1;
    private bool _showPrintPreview;
    private bool _autoPrint = true;
    private bool _autoOpenDrawer = true;

    public string CurrencySymbol { get => _currencySymbol; set => SetProperty(ref _currencySymbol, value); }
    public decimal GlobalTaxPercentage { get => _globalTaxPercentage; set => SetProperty(ref _globalTaxPercentage, value); }
    public decimal ExchangeRate { get => _exchangeRate; set => SetProperty(ref _exchangeRate, value); }
    public bool ShowPrintPreview { get => _showPrintPreview; set => SetProperty(ref _showPrintPreview, value); }
    public bool AutoPrint { get => _autoPrint; set => SetProperty(ref _autoPrint, value); }
    public bool AutoOpenDrawer { get => _autoOpenDrawer; set => SetProperty(ref _autoOpenDrawer, value); }

    public event Action? CategoriesChanged;
    public event Action? ProductsChanged;

    public void NotifyProductsChanged() => ProductsChanged?.Invoke();

    public void TriggerCategoriesChanged() => CategoriesChanged?.Invoke();
}
