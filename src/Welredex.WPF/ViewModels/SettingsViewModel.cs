/*
 * Backs the settings screen. Each option is a bindable property whose field initializer matches
 * the fallback used when loading. LoadSettings reads every stored value through SettingsService at
 * construction. SaveSettings writes the values back as strings, copies a subset into the shared
 * SystemSettings and switches the language. The backup commands call BackupService, and
 * ChangePassword forwards to IdentityService and reports the result in a message box.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Printing;
using Welredex.Application.Services;
using Welredex.Domain.Interfaces;
using Welredex.Domain.Entities;
using Welredex.WPF.Infrastructure;
using Microsoft.Win32;
using Welredex.WPF.Services;

namespace Welredex.WPF.ViewModels;

public class SettingsViewModel : ViewModelBase
{
    private readonly SettingsService _settingsService;
    private readonly BackupService _backupService;
    private readonly LocalizationService _localizationService;
    private readonly SystemSettings _systemSettings;
    private readonly IdentityService _identityService;

    /// <summary>
    /// The initial values match the defaults passed to GetSettingAsync in LoadSettings, so the
    /// screen shows the same values before loading finishes or when a key is missing.
    /// </summary>
    private string _storeName = "متجر الواحة POS";
    public string StoreName
    {
        get => _storeName;
        set => SetProperty(ref _storeName, value);
    }

    private decimal _globalTaxPercentage = 16.0m;
    public decimal GlobalTaxPercentage
    {
        get => _globalTaxPercentage;
        set => SetProperty(ref _globalTaxPercentage, value);
    }

    private string _printerName = "HP Thermal Printer";
    public string PrinterName
    {
        get => _printerName;
        set => SetProperty(ref _printerName, value);
    }

    private string _currencySymbol = "₪";
    public string CurrencySymbol
    {
        get => _currencySymbol;
        set => SetProperty(ref _currencySymbol, value);
    }

    private string _backupPath = string.Empty;
    public string BackupPath
    {
        get => _backupPath;
        set => SetProperty(ref _backupPath, value);
    }

    private string _selectedLanguage = "ar-SA";
    public string SelectedLanguage
    {
        get => _selectedLanguage;
        set => SetProperty(ref _selectedLanguage, value);
    }

    private bool _allowNegativeSale = false;
    public bool AllowNegativeSale
    {
        get => _allowNegativeSale;
        set => SetProperty(ref _allowNegativeSale, value);
    }

    private bool _autoPrint = true;
    public bool AutoPrint
    {
        get => _autoPrint;
        set => SetProperty(ref _autoPrint, value);
    }

    private bool _showPrintPreview = false;
    public bool ShowPrintPreview
    {
        get => _showPrintPreview;
        set => SetProperty(ref _showPrintPreview, value);
    }

    private bool _autoOpenDrawer = true;
    public bool AutoOpenDrawer
    {
        get => _autoOpenDrawer;
        set => SetProperty(ref _autoOpenDrawer, value);
    }

    private bool _usePostgres = false;
    public bool UsePostgres
    {
        get => _usePostgres;
        set => SetProperty(ref _usePostgres, value);
    }

    private decimal _exchangeRate = 1.0m;
    public decimal ExchangeRate
    {
        get => _exchangeRate;
        set => SetProperty(ref _exchangeRate, value);
    }
    public ICommand SaveCommand { get; }
    public ICommand SelectBackupPathCommand { get; }
    public ICommand ManualBackupCommand { get; }
    public ICommand RestoreBackupCommand { get; }

    public SettingsViewModel(SettingsService settingsService, BackupService backupService, LocalizationService localizationService, SystemSettings systemSettings, IdentityService identityService)
    {
        _settingsService = settingsService;
        _backupService = backupService;
        _localizationService = localizationService;
        _systemSettings = systemSettings;
        _identityService = identityService;
        SaveCommand = new RelayCommand(async o => await SaveSettings(), _ => true);
        SelectBackupPathCommand = new RelayCommand(o => SelectBackupPath(), _ => true);
        // The success message appears only when PerformBackupAsync completes; on an exception the
        // error text is shown and the lambda returns early.
        ManualBackupCommand = new RelayCommand(async o => {
            try { await _backupService.PerformBackupAsync(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "خطأ"); return; }
            MessageBox.Show("تم إنشاء نسخة احتياطية بنجاح", "نجاح");
        }, _ => true);

        RestoreBackupCommand = new RelayCommand(o => {
            // Restore runs only when the user picks a file; no success message follows, only
            // errors are shown.
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Backup Files (*.db, *.dump)|*.db;*.dump|All Files (*.*)|*.*", Title = "اختر ملف النسخة الاحتياطية" };
            if (dialog.ShowDialog() == true)
                try { _backupService.RestoreBackup(dialog.FileName); }
                catch (Exception ex) { MessageBox.Show(ex.Message, "خطأ"); }
        }, _ => true);

        // Not awaited, so the constructor returns at once and properties update one by one as each
        // read completes; until then they hold their field defaults.
        LoadSettings();
    }


    private void SelectBackupPath()
    {
        // This changes BackupPath only in memory; the path is stored when SaveSettings runs.
        var folderDialog = new Microsoft.Win32.OpenFolderDialog();
        if (folderDialog.ShowDialog() == true)
        {
            BackupPath = folderDialog.FolderName;
        }
    }
    /// <summary>
    /// The reads run one after another inside a single try. bool.Parse throws on any text other
    /// than true or false (case is ignored), and the catch then ends the sequence, leaving that
    /// property and every later one at its current value.
    /// </summary>
    private async Task LoadSettings()
    {
        try
        {
            StoreName = await _settingsService.GetSettingAsync("StoreName", "متجر الواحة POS");
            PrinterName = await _settingsService.GetSettingAsync("PrinterName", "HP Thermal Printer");
            CurrencySymbol = await _settingsService.GetSettingAsync("CurrencySymbol", "₪");
            BackupPath = await _settingsService.GetSettingAsync("BackupPath", "");
            SelectedLanguage = await _settingsService.GetSettingAsync("Language", "ar-SA");
            // TryParse with NumberStyles.Float and the invariant culture reads "16.5" as 16.5, but
            // text such as "16,5" fails and falls back to 16.0.
            GlobalTaxPercentage = decimal.TryParse(await _settingsService.GetSettingAsync("GlobalTaxPercentage", "16.0"), NumberStyles.Float, CultureInfo.InvariantCulture, out var tax) ? tax : 16.0m;
            AllowNegativeSale = bool.Parse(await _settingsService.GetSettingAsync("AllowNegativeSale", "false"));
            AutoPrint = bool.Parse(await _settingsService.GetSettingAsync("AutoPrint", "true"));
            ShowPrintPreview = bool.Parse(await _settingsService.GetSettingAsync("ShowPrintPreview", "false"));
            AutoOpenDrawer = bool.Parse(await _settingsService.GetSettingAsync("AutoOpenDrawer", "true"));
            UsePostgres = bool.Parse(await _settingsService.GetSettingAsync("UsePostgres", "false"));
            ExchangeRate = decimal.TryParse(await _settingsService.GetSettingAsync("ExchangeRate", "1.0"), NumberStyles.Float, CultureInfo.InvariantCulture, out var rate) ? rate : 1.0m;
        }
        catch (Exception) { /* Use defaults */ }
    }
    /// <summary>
    /// The writes run one after another with no try, so an exception from SetSettingAsync leaves
    /// the keys written so far saved and the rest unchanged.
    /// </summary>
    private async Task SaveSettings()
    {
        await _settingsService.SetSettingAsync("StoreName", StoreName);
        await _settingsService.SetSettingAsync("PrinterName", PrinterName);
        await _settingsService.SetSettingAsync("CurrencySymbol", CurrencySymbol);
        await _settingsService.SetSettingAsync("BackupPath", BackupPath);
        // The invariant culture keeps the decimal point as "." so the TryParse calls in
        // LoadSettings read the text back whatever the machine's regional format.
        await _settingsService.SetSettingAsync("GlobalTaxPercentage", GlobalTaxPercentage.ToString(CultureInfo.InvariantCulture));
        // bool.ToString yields "True" or "False", which bool.Parse in LoadSettings reads back
        // because it ignores case.
        await _settingsService.SetSettingAsync("AllowNegativeSale", AllowNegativeSale.ToString());
        await _settingsService.SetSettingAsync("AutoPrint", AutoPrint.ToString());
        await _settingsService.SetSettingAsync("ShowPrintPreview", ShowPrintPreview.ToString());
        await _settingsService.SetSettingAsync("AutoOpenDrawer", AutoOpenDrawer.ToString());
        await _settingsService.SetSettingAsync("UsePostgres", UsePostgres.ToString());
        
        await _settingsService.SetSettingAsync("Language", SelectedLanguage);
        await _settingsService.SetSettingAsync("ExchangeRate", ExchangeRate.ToString(CultureInfo.InvariantCulture));

        // Update global state
        _localizationService.SetLanguage(SelectedLanguage);
        _systemSettings.CurrencySymbol = CurrencySymbol;
        _systemSettings.GlobalTaxPercentage = GlobalTaxPercentage;
        _systemSettings.ExchangeRate = ExchangeRate;
        _systemSettings.ShowPrintPreview = ShowPrintPreview;
        _systemSettings.AutoPrint = AutoPrint;
        _systemSettings.AutoOpenDrawer = AutoOpenDrawer;
        
        MessageBox.Show("تم حفظ الإعدادات بنجاح", "نجاح");
    }

    /// <summary>
    /// Returns the service's result unchanged after showing its message, with a success or error
    /// title chosen by the success flag.
    /// </summary>
    public async Task<(bool success, string message)> ChangePassword(string oldPass, string newPass)
    {
        var result = await _identityService.ChangePasswordAsync(oldPass, newPass);
        MessageBox.Show(result.message, result.success ? "نجاح" : "خطأ");
        return result;
    }
}
