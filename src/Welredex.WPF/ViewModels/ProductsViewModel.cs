/*
 * Backs the product management screen. It loads every product, with its batches and components,
 * into a cached list, and exposes a filtered collection that is rebuilt whenever the search text
 * changes or a reload finishes. Add and edit open ProductDialog and reject a barcode already used
 * by another product. Add, edit and delete each save through the unit of work, signal the shared
 * settings object and reload. Import and export go through the import-export service, and failures
 * are shown in message boxes.
 */
using System.Windows.Input;
using System.Collections.Generic;
using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;
using Welredex.Application.Services;
using Welredex.WPF.Services;
using Welredex.WPF.Views;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Linq;
using System;

namespace Welredex.WPF.ViewModels;

public class ProductsViewModel : ViewModelBase
{
    /// <summary>
    /// Every command shares this unit of work, so whatever it is tracking is persisted by the next
    /// SaveChangesAsync call from any of them.
    /// </summary>
    private readonly IUnitOfWork _unitOfWork;
    
    /// <summary>
    /// The filter assigns a new collection instead of changing this one, so the setter's change
    /// notification is what refreshes the bound list.
    /// </summary>
    private ObservableCollection<Product> _products = new();
    public ObservableCollection<Product> Products 
    { 
        get => _products; 
        set => SetProperty(ref _products, value); 
    }

    private string _searchText = string.Empty;
    public string SearchText
    {
        get => _searchText;
        set
        {
            // Filtering runs in memory over the cached list; typing never queries the database.
            if (SetProperty(ref _searchText, value))
            {
                FilterProducts();
            }
        }
    }

    private readonly IImportExportService<Product> _importExportService;
    private readonly SettingsService _settingsService;
    private readonly SystemSettings _systemSettings;
    /// <summary>
    /// This is the unfiltered result of the last successful load. It is the source for filtering
    /// and for export.
    /// </summary>
    private List<Product> _allProducts = new();

    public ICommand AddProductCommand { get; }
    public ICommand EditProductCommand { get; }
    public ICommand DeleteProductCommand { get; }
    public ICommand ImportProductsCommand { get; }
    public ICommand ExportProductsCommand { get; }
    public string CurrencySymbol => _systemSettings.CurrencySymbol;

    public ProductsViewModel(IUnitOfWork unitOfWork, IImportExportService<Product> importExportService, SettingsService settingsService, SystemSettings systemSettings)
    {
        _unitOfWork = unitOfWork;
        _importExportService = importExportService;
        _settingsService = settingsService;
        _systemSettings = systemSettings;
        // Forwards currency-symbol changes from the shared settings object, because CurrencySymbol
        // only reads through to that object and raises nothing on its own.
        _systemSettings.PropertyChanged += (s, e) => 
        {
            if (e.PropertyName == nameof(Services.SystemSettings.CurrencySymbol))
            {
                OnPropertyChanged(nameof(CurrencySymbol));
            }
        };
        // The load is not awaited, so the constructor returns with an empty list that fills when
        // the query completes; LoadProductsAsync catches its own errors.
        LoadProductsAsync();

        AddProductCommand = new RelayCommand(async _ => {
            try {
                var dialog = new ProductDialog { Owner = System.Windows.Application.Current.MainWindow };
                // Nothing is stored unless the dialog closes with OK. After that, a non-blank
                // barcode must not already exist on any product, or a warning is shown and the add
                // stops.
                if (dialog.ShowDialog() == true)
                {
                    // التحقق من عدم وجود الباركود مسبقاً عند الإضافة
                    if (!string.IsNullOrWhiteSpace(dialog.Product.Barcode))
                    {
                        var existing = await _unitOfWork.Repository<Product>()
                            .FindAsync(p => p.Barcode == dialog.Product.Barcode);
                        if (existing.Any())
                        {
                            MessageBox.Show("عذراً، هذا الباركود مخصص لمنتج آخر بالفعل!", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                    }

                    // The order is add, save, signal, reload. The reload comes after the save so
                    // the list shows what the database now holds, including generated values.
                    await _unitOfWork.Repository<Product>().AddAsync(dialog.Product);
                    await _unitOfWork.SaveChangesAsync();
                    _systemSettings.NotifyProductsChanged(); // Refresh POS
                    await LoadProductsAsync();
                }
            }
            catch(Exception ex) {
                MessageBox.Show("خطأ في إضافة المنتج: " + GetErrorMessage(ex), "خطأ");
            }
        });
        
        EditProductCommand = new RelayCommand(async o => {
            try {
                // A parameter that is not a Product is ignored without a message.
                if (o is Product product)
                {
                    var dialog = new ProductDialog(product) { Owner = System.Windows.Application.Current.MainWindow };
                    if (dialog.ShowDialog() == true)
                    {
                        // التحقق من عدم وجود الباركود لمنتج آخر عند التعديل
                        if (!string.IsNullOrWhiteSpace(dialog.Product.Barcode))
                        {
                            var existing = await _unitOfWork.Repository<Product>()
                                .FindAsync(p => p.Barcode == dialog.Product.Barcode && p.Id != dialog.Product.Id);
                            if (existing.Any())
                            {
                                MessageBox.Show("عذراً، هذا الباركود مخصص لمنتج آخر بالفعل!", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                                return;
                            }
                        }

                        _unitOfWork.Repository<Product>().Update(dialog.Product);
                        await _unitOfWork.SaveChangesAsync();
                        _systemSettings.NotifyProductsChanged(); // Refresh POS
                        await LoadProductsAsync();
                    }
                    else
                    {
                        // On cancel, pending changes in the unit of work are discarded before the
                        // reload, so a later save from another command does not persist the
                        // abandoned edit.
                        await _unitOfWork.DiscardChangesAsync();
                        await LoadProductsAsync(); // إعادة تحميل لإغلاق محرر الجدول إن وجد
                    }
                }
            }
            catch(Exception ex) {
                MessageBox.Show("خطأ في تعديل المنتج: " + GetErrorMessage(ex), "خطأ");
            }
        });

        DeleteProductCommand = new RelayCommand(async o => {
            if (o is Product product)
            {
                // Only an explicit Yes continues; the try block covers just the removal and save,
                // not the confirmation.
                var result = MessageBox.Show("هل أنت متأكد من حذف هذا المنتج؟", "تأكيد الحذف", MessageBoxButton.YesNo);
                if (result == MessageBoxResult.Yes)
                {
                    try {
                        _unitOfWork.Repository<Product>().Remove(product);
                        // If the save throws, the error is shown and the list is not reloaded, so
                        // the product stays visible.
                        await _unitOfWork.SaveChangesAsync();
                        _systemSettings.NotifyProductsChanged(); // Refresh POS
                        await LoadProductsAsync();
                    }
                    catch(Exception ex) {
                        MessageBox.Show("خطأ في حذف المنتج: " + GetErrorMessage(ex), "خطأ");
                    }
                }
            }
        });

        ImportProductsCommand = new RelayCommand(async _ => {
            var dialog = new OpenFileDialog
            {
                Filter = "Excel/CSV Files (*.xlsx, *.csv)|*.xlsx;*.csv|Excel Files (*.xlsx)|*.xlsx|CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
                Title = "استيراد منتجات"
            };
            if (dialog.ShowDialog() == true)
            {
                try {
                    // The service returns Product objects directly; new rows are added as those
                    // same objects.
                    var products = await _importExportService.ImportAsync(dialog.FileName);
                    // A null or empty result shows a notice and saves nothing.
                    if (products != null && products.Any())
                    {
                        int addedCount = 0;
                        int updatedCount = 0;
                        int errorCount = 0;

                        // جلب قاعدة بيانات المنتجات الحالية
                        var existingProducts = (await _unitOfWork.Repository<Product>().GetAllAsync())
                                            .Where(x => !string.IsNullOrEmpty(x.Barcode))
                                            .GroupBy(x => x.Barcode.Trim(), StringComparer.OrdinalIgnoreCase)
                                            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                        // The lookup holds existing products that have a barcode, keyed by the
                        // trimmed barcode and ignoring case. If several stored products share a
                        // barcode, only the first one in the list is ever updated.
                        foreach (var productDto in products)
                        {
                            try
                            {
                                // Rows with a blank Arabic name are skipped and are not counted as
                                // added, updated or failed.
                                if (string.IsNullOrWhiteSpace(productDto.NameAr)) continue; // تخطي الصفوف الفارغة
                                
                                var barcode = productDto.Barcode?.Trim();
                                // On a match, only names, prices, stock quantity, minimum stock,
                                // category and pin state are copied; the stored barcode and Id are
                                // kept. For example, with rows "abc" then "ABC " and no stored
                                // match, the first row is added and the second, trimmed to "ABC",
                                // matches the first case-insensitively and updates it.
                                if (!string.IsNullOrEmpty(barcode) && existingProducts.TryGetValue(barcode, out var existingProduct))
                                {
                                    // تحديث المنتج الحالي
                                    existingProduct.NameAr = productDto.NameAr;
                                    existingProduct.NameEn = productDto.NameEn;
                                    existingProduct.Price = productDto.Price;
                                    existingProduct.CostPrice = productDto.CostPrice;
                                    existingProduct.StockQuantity = productDto.StockQuantity;
                                    existingProduct.MinimumStockLevel = productDto.MinimumStockLevel;
                                    existingProduct.CategoryId = productDto.CategoryId;
                                    existingProduct.IsPinned = productDto.IsPinned;
                                    
                                    _unitOfWork.Repository<Product>().Update(existingProduct);
                                    updatedCount++;
                                }
                                else
                                {
                                    // إضافة منتج جديد
                                    await _unitOfWork.Repository<Product>().AddAsync(productDto);
                                    
                                    // تحديث قاموس المنتجات لتجنب تكرار الأخطاء في نفس الملف
                                    if (!string.IsNullOrEmpty(barcode))
                                        existingProducts[barcode] = productDto;

                                    addedCount++;
                                }
                            }
                            catch(Exception)
                            {
                                // A failing row is only counted, and the loop moves on. Changes
                                // already tracked for earlier rows are still saved below.
                                errorCount++;
                            }
                        }
                        
                        if(addedCount > 0 || updatedCount > 0) 
                        {
                            // All rows are saved in one call after the loop. If that save throws,
                            // the outer catch reports the error, no reload happens and no report
                            // is shown.
                            await _unitOfWork.SaveChangesAsync();
                            await LoadProductsAsync();
                        }

                        // The added and updated counts always appear in the report; the error line
                        // appears only when at least one row failed.
                        string report = $"ملخص عملية الاستيراد:\n" +
                                        $"- {addedCount} منتجات جديدة تم إضافتها\n" +
                                        $"- {updatedCount} منتجات موجودة تم تحديث بياناتها\n";
                        if (errorCount > 0)
                        {
                            report += $"- {errorCount} أخطاء في معالجة البيانات\n";
                        }
                        MessageBox.Show(report, "تقرير الاستيراد", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show("لم يتم العثور على منتجات في الملف مختار.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                } catch (Exception ex) {
                    MessageBox.Show("خطأ أثناء الاستيراد: " + GetErrorMessage(ex), "خطأ");
                }
            }
        });

        ExportProductsCommand = new RelayCommand(async _ => {
            var dialog = new SaveFileDialog
            {
                Filter = "Excel Files (*.xlsx)|*.xlsx|CSV Files (*.csv)|*.csv",
                Title = "تصدير منتجات",
                FileName = $"Products_{DateTime.Now:yyyyMMdd_HHmm}.xlsx"
            };
            if (dialog.ShowDialog() == true)
            {
                try {
                    // This exports the whole cached list from the last load, not the filtered
                    // Products, so the search text does not limit the file. The default name
                    // carries the local date and time to the minute.
                    await _importExportService.ExportAsync(_allProducts, dialog.FileName);
                    MessageBox.Show("تم التصدير بنجاح", "تصدير");
                } catch (Exception ex) {
                    MessageBox.Show("خطأ أثناء التصدير: " + GetErrorMessage(ex), "خطأ");
                }
            }
        });
    }

    /// <summary>
    /// Eager-loads the Batches and Components navigations plus each component's ComponentProduct.
    /// It then replaces the cache and re-applies the current search text, so a reload keeps the
    /// user's filter. On failure the cache and the list are left as they were.
    /// </summary>
    private async Task LoadProductsAsync()
    {
        try
        {
            // Fetch all products with their batches
            var products = await _unitOfWork.Repository<Product>().GetWithIncludesAsync("Batches", "Components", "Components.ComponentProduct");
            _allProducts = products.ToList();
            FilterProducts();
        }
        catch (Exception ex)
        {
            MessageBox.Show("خطأ في تحميل المنتجات: " + ex.Message, "خطأ");
        }
    }

    private void FilterProducts()
    {
        if (string.IsNullOrWhiteSpace(SearchText))
        {
            Products = new ObservableCollection<Product>(_allProducts);
        }
        else
        {
            // The name match ignores case, but the barcode match is an ordinal, case-sensitive
            // substring test. For example, "ab" matches the name "ABC" but not the barcode "AB12".
            var filtered = _allProducts
                .Where(p => p.NameAr.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                           (p.Barcode != null && p.Barcode.Contains(SearchText)))
                .ToList();
            Products = new ObservableCollection<Product>(filtered);
        }
    }

    /// <summary>
    /// Appends the messages of the first and second inner exceptions only; anything nested deeper
    /// is not shown. LoadProductsAsync uses just ex.Message instead.
    /// </summary>
    private string GetErrorMessage(Exception ex)
    {
        var msg = ex.Message;
        if (ex.InnerException != null)
        {
            msg += "\nInner: " + ex.InnerException.Message;
            if (ex.InnerException.InnerException != null)
            {
                msg += "\nInner 2: " + ex.InnerException.InnerException.Message;
            }
        }
        return msg;
    }
}
