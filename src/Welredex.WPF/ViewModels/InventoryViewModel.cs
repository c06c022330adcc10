/*
 * Lets the user search products and correct their stock by hand. Every product is loaded once into
 * `_allProducts`, and `FilterProducts` rebuilds the bound `Products` collection from that cache
 * whenever the search text changes. The add and remove commands share `AdjustStock`. It validates
 * the selection and quantity, then calls `InventoryService` with a correction transaction type and
 * the current user's id. After that it reloads the cache and notifies other screens through the
 * shared settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Welredex.Application.Services;
using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;
using Welredex.WPF.Services;
using Serilog;

namespace Welredex.WPF.ViewModels;

public class InventoryViewModel : ViewModelBase
{
    private readonly InventoryService _inventoryService;
    private readonly IUnitOfWork _unitOfWork;
    private readonly SystemSettings _systemSettings;
    private readonly IdentityService _identityService;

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
            // `SetProperty` returns true only when the value actually changed, so re-setting the
            // same text does not filter again.
            if (SetProperty(ref _searchText, value))
                FilterProducts();
        }
    }

    private Product? _selectedProduct;
    public Product? SelectedProduct
    {
        get => _selectedProduct;
        set => SetProperty(ref _selectedProduct, value);
    }

    private decimal _adjustmentQuantity = 1;
    public decimal AdjustmentQuantity
    {
        get => _adjustmentQuantity;
        set => SetProperty(ref _adjustmentQuantity, value);
    }

    public ICommand AddStockCommand { get; }
    public ICommand RemoveStockCommand { get; }

    /// <summary>
    /// Unfiltered cache that every search runs against. It is refreshed only by
    /// `LoadProductsAsync`.
    /// </summary>
    private List<Product> _allProducts = new();

    public InventoryViewModel(InventoryService inventoryService, IUnitOfWork unitOfWork, SystemSettings systemSettings, IdentityService identityService)
    {
        _inventoryService = inventoryService;
        _unitOfWork = unitOfWork;
        _systemSettings = systemSettings;
        _identityService = identityService;

        AddStockCommand = new RelayCommand(async _ => await AdjustStock(true));
        RemoveStockCommand = new RelayCommand(async _ => await AdjustStock(false));

        // Starts the first load without awaiting it. Load failures are shown in a message box
        // inside the method.
        LoadProductsAsync();
    }

    private async Task LoadProductsAsync()
    {
        try
        {
            _allProducts = (await _unitOfWork.Repository<Product>().GetAllAsync()).ToList();
            FilterProducts();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"خطأ في تحميل المخزون: {ex.Message}", "خطأ");
        }
    }

    private void FilterProducts()
    {
        // Blank or whitespace-only text shows every product.
        if (string.IsNullOrWhiteSpace(SearchText))
        {
            Products = new ObservableCollection<Product>(_allProducts);
        }
        else
        {
            // The Arabic name match ignores case, while the barcode match is case-sensitive and
            // skips products without a barcode. For example, "ab" matches the name "ABC" but not
            // the barcode "ABC1".
            var filtered = _allProducts.Where(p => p.NameAr.Contains(SearchText, StringComparison.OrdinalIgnoreCase) || (p.Barcode != null && p.Barcode.Contains(SearchText))).ToList();
            Products = new ObservableCollection<Product>(filtered);
        }
    }

    /// <summary>
    /// The checks run in order: a product must be selected, then the quantity must be above zero,
    /// then a user must be signed in. Any failure, including a service error, ends with a message
    /// and leaves the quantity as entered.
    /// </summary>
    private async Task AdjustStock(bool isAddition)
    {
        if (SelectedProduct == null)
        {
            System.Windows.MessageBox.Show("الرجاء اختيار منتج أولاً", "تنبيه");
            return;
        }

        if (AdjustmentQuantity <= 0)
        {
            System.Windows.MessageBox.Show("الرجاء إدخال كمية صحيحة", "تنبيه");
            return;
        }

        try
        {
            var user = _identityService.CurrentUser;
            // This is thrown inside the try, so it is reported by the catch below like any service
            // error.
            if (user == null) throw new Exception("يجب وجود مستخدم في النظام");

            if (isAddition)
            {
                await _inventoryService.AddStockAsync(SelectedProduct.Id, AdjustmentQuantity, Domain.Entities.InventoryTransactionType.CorrectionIn, user.Id, null, "تعديل يدوي");
            }
            else
            {
                await _inventoryService.ReduceStockAsync(SelectedProduct.Id, AdjustmentQuantity, Domain.Entities.InventoryTransactionType.CorrectionOut, user.Id, "تعديل يدوي");
            }

            // Reloading refreshes the cache and reapplies the current search text.
            // `NotifyProductsChanged` then tells other screens that hold product data.
            await LoadProductsAsync();
            _systemSettings.NotifyProductsChanged();
            System.Windows.MessageBox.Show("تم تحديث المخزون بنجاح", "نجاح");
            // The quantity is reset to 1 only after a successful adjustment.
            AdjustmentQuantity = 1;
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"خطأ: {ex.Message}", "خطأ");
        }
    }
}
