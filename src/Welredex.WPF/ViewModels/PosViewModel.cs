/*
 * Runs a point-of-sale screen that holds several shopping carts, one of them current, and passes
 * the current cart's items and totals through to the view's bindings. Product lookup runs whenever
 * the search text changes, whether it is typed or set by the barcode scanner event. An exact
 * barcode hit goes straight into the current cart; otherwise up to 15 partial matches are listed.
 * Categories, pinned products and customers are loaded from the unit of work at construction and
 * reloaded when the settings object raises change events. Checkout spreads the cart discount over
 * the items, taxes the discounted amounts, builds a Sale with cash and on-credit payments, hands
 * it to the sale service, may print it, then removes or resets the cart. Edits to cart items are
 * followed by CalculateTotals and then NotifyCartProperties so the bound totals refresh.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Welredex.Application.Services;
using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;
using Welredex.WPF.Services;

namespace Welredex.WPF.ViewModels;

public class PosViewModel : ViewModelBase
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly SaleService _saleService;
    private readonly IBarcodeScanner _barcodeScanner;
    private readonly SettingsService _settingsService;
    private readonly PrintService _printService;
    private readonly SystemSettings _systemSettings;
    private readonly IdentityService _identityService;
    private string _searchText = string.Empty;
    private CategoryViewModel? _selectedCategory;
    /// <summary>
    /// After construction this always refers to one of the carts in _carts: the constructor creates
    /// the first cart, and the cart-removal paths never remove the last cart. The pass-through
    /// properties below depend on it being non-null.
    /// </summary>
    private PosCartViewModel? _currentCart;
    private bool _isProcessing;
    private Guid? _lastSaleId;
    private bool _allowNegativeSales;
    /// <summary>
    /// Rebuilt in place by the load methods (Clear then Add), so the view keeps the same collection
    /// instances and only receives item change notifications.
    /// </summary>
    private ObservableCollection<Customer> _customers = new();
    private ObservableCollection<Product> _pinnedProducts = new();
    private ObservableCollection<CategoryViewModel> _categories = new();
    private ObservableCollection<Product> _foundProducts = new();
    private ObservableCollection<PosCartViewModel> _carts = new();
    private bool _autoPrint = true;

    public bool IsProcessing
    {
        get => _isProcessing;
        set => SetProperty(ref _isProcessing, value);
    }

    public bool AutoPrint
    {
        get => _autoPrint;
        set => SetProperty(ref _autoPrint, value);
    }

    public Guid? LastSaleId
    {
        get => _lastSaleId;
        set => SetProperty(ref _lastSaleId, value);
    }

    /// <summary>
    /// Every real change to this value starts a product lookup, including resets to empty, which
    /// clear the found-products list.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value))
            {
                // Auto-scan/Find by barcode as user types (or on Enter)
                AddByBarcode();
            }
        }
    }

    public string CurrencySymbol => _systemSettings.CurrencySymbol;

    public ObservableCollection<PosCartViewModel> Carts => _carts;

    public PosCartViewModel? CurrentCart
    {
        get => _currentCart;
        // Besides storing the new cart, marks it as the only selected cart and re-raises every
        // pass-through property, because those read from whichever cart is current.
        set
        {
            if (SetProperty(ref _currentCart, value))
            {
                foreach (var cart in Carts)
                {
                    cart.IsSelected = (cart == value);
                }
                NotifyCartProperties();
            }
        }
    }

    /// <summary>
    /// The pass-through properties below hold no state of their own, so this raises a change for
    /// each one; it must run after any change to the current cart's items or totals.
    /// </summary>
    private void NotifyCartProperties()
    {
        OnPropertyChanged(nameof(CartItems));
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(PaidAmount));
        OnPropertyChanged(nameof(SelectedCustomer));
        OnPropertyChanged(nameof(AdditionalDiscount));
        OnPropertyChanged(nameof(FinalTotal));
        OnPropertyChanged(nameof(CartTaxTotal));
        OnPropertyChanged(nameof(CustomerDiscount));
        OnPropertyChanged(nameof(AdditionalDiscountAmount));
        OnPropertyChanged(nameof(ChangeAmount));
        OnPropertyChanged(nameof(DebtAmount));
        OnPropertyChanged(nameof(SelectedCustomerId));
        OnPropertyChanged(nameof(TotalItemsCount));
    }

    // Proxies to maintain XAML bindings
    public ObservableCollection<CartItemViewModel> CartItems => CurrentCart!.CartItems;
    public decimal Total => CurrentCart!.Total;
    public decimal PaidAmount
    {
        get => CurrentCart!.PaidAmount;
        // NotifyCartProperties also refreshes values derived from the paid amount, such as
        // ChangeAmount and DebtAmount, which the cart computes.
        set
        {
            CurrentCart!.PaidAmount = value;
            OnPropertyChanged(nameof(PaidAmount));
            NotifyCartProperties();
        }
    }
    public Customer? SelectedCustomer
    {
        get => CurrentCart!.SelectedCustomer;
        set
        {
            CurrentCart!.SelectedCustomer = value;
            OnPropertyChanged(nameof(SelectedCustomer));
            NotifyCartProperties();
        }
    }
    public decimal AdditionalDiscount
    {
        get => CurrentCart!.AdditionalDiscount;
        set
        {
            CurrentCart!.AdditionalDiscount = value;
            OnPropertyChanged(nameof(AdditionalDiscount));
            NotifyCartProperties();
        }
    }
    public decimal FinalTotal => CurrentCart!.FinalTotal;
    public decimal CartTaxTotal => CurrentCart!.CartTaxTotal;
    public decimal CustomerDiscount => CurrentCart!.CustomerDiscount;
    public decimal AdditionalDiscountAmount => CurrentCart!.AdditionalDiscountAmount;
    public decimal ChangeAmount => CurrentCart!.ChangeAmount;
    public decimal DebtAmount => CurrentCart!.DebtAmount;
    public decimal TotalItemsCount => CurrentCart!.TotalItemsCount;

    public ObservableCollection<Customer> Customers => _customers;
    public ObservableCollection<Product> PinnedProducts => _pinnedProducts;
    public ObservableCollection<CategoryViewModel> Categories => _categories;
    public ObservableCollection<Product> FoundProducts => _foundProducts;

    public bool HasFoundProducts => FoundProducts.Any();

    public bool AllowNegativeSales
    {
        get => _allowNegativeSales;
        set => SetProperty(ref _allowNegativeSales, value);
    }

    public ICommand AddProductCommand { get; }
    public ICommand ProcessSaleCommand { get; }
    public ICommand ClearCartCommand { get; }
    public ICommand QuickSaleCommand { get; }
    public ICommand PrintLastInvoiceCommand { get; }
    public ICommand RemoveCartItemCommand { get; }
    public ICommand IncreaseQuantityCommand { get; }
    public ICommand DecreaseQuantityCommand { get; }
    public ICommand ClearCustomerCommand { get; }
    public ICommand CreateCustomerCommand { get; }
    public ICommand RefreshProductsCommand { get; }
    public ICommand ShowCustomerDebtCommand { get; }
    
    // Multi-Cart Commands
    public ICommand AddCartCommand { get; }
    public ICommand RemoveCartCommand { get; }
    public ICommand SwitchCartCommand { get; }
    public ICommand ProcessDebtSaleCommand { get; }

    public Guid? SelectedCustomerId
    {
        get => SelectedCustomer?.Id;
        // Resolves the id against the loaded Customers list; an id that is not in that list
        // selects no customer.
        set
        {
            if (!value.HasValue)
            {
                SelectedCustomer = null;
            }
            else
            {
                SelectedCustomer = Customers.FirstOrDefault(c => c.Id == value.Value);
            }
            OnPropertyChanged(nameof(SelectedCustomerId));
        }
    }

    public PosViewModel(
        IUnitOfWork unitOfWork,
        SaleService saleService,
        IBarcodeScanner barcodeScanner,
        SettingsService settingsService,
        PrintService printService,
        SystemSettings systemSettings,
        IdentityService identityService)
    {
        _unitOfWork = unitOfWork;
        _saleService = saleService;
        _barcodeScanner = barcodeScanner;
        _settingsService = settingsService;
        _printService = printService;
        _systemSettings = systemSettings;
        _identityService = identityService;

        // Creates the first cart so that CurrentCart is never null when the pass-through
        // properties are first read.
        _currentCart = new PosCartViewModel { CartName = "سلة 1", IsSelected = true };
        _carts.Add(_currentCart);


        _systemSettings.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(SystemSettings.CurrencySymbol))
                OnPropertyChanged(nameof(CurrencySymbol));
            // A tax rate change is written into every item of every cart, not only the current
            // one, and each cart is recalculated. Items added later take the rate in
            // AddProductToCart.
            if (e.PropertyName == nameof(SystemSettings.GlobalTaxPercentage))
            {
                // Notify all carts to recalculate.
                foreach(var cart in Carts)
                {
                    foreach (var item in cart.CartItems)
                    {
                        item.TaxPercentage = _systemSettings.GlobalTaxPercentage;
                    }
                    cart.CalculateTotals();
                }
                NotifyCartProperties();
            }
        };

        // Reloads run through the UI dispatcher because they replace the contents of collections
        // bound to the view.
        _systemSettings.CategoriesChanged += () => 
            System.Windows.Application.Current.Dispatcher.Invoke(async () => await LoadCategoriesAsync());

        _systemSettings.ProductsChanged += () => 
            System.Windows.Application.Current.Dispatcher.Invoke(async () => await RefreshAllAsync());

        // Not awaited: settings and lists load in the background while construction finishes.
        _ = LoadSettingsAsync();

        // Scanned codes are routed through SearchText, so they follow the same lookup path as
        // typed text.
        _barcodeScanner.BarcodeScanned += (code) =>
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Ensure this is the active tab
                if (System.Windows.Application.Current.MainWindow?.DataContext is MainViewModel mainVM &&
                    mainVM.CurrentView != this)
                {
                    return;
                }

                // Ignore scanner if a global dialog (e.g. ProductDialog) is open
                if (System.Windows.Application.Current.Windows.OfType<Views.ProductDialog>().Any())
                {
                    return;
                }

                // Prevent re-triggering if the value has not actually changed
                if (SearchText == code) return;

                SearchText = code;
            });
        };

        // The parameter type decides the action: a Product is added, a category becomes the
        // filter, and anything else, such as no parameter, runs a lookup of the current search
        // text.
        AddProductCommand = new RelayCommand(o => 
        {
            if (o is Product p) AddProductToCart(p);
            else if (o is CategoryViewModel cat) SelectedCategory = cat;
            else AddByBarcode(); 
        });
        
        // Disabled while a sale is in progress or when the current cart is empty.
        ProcessSaleCommand = new RelayCommand(async _ => await ProcessSaleAsync(), _ => !IsProcessing && CurrentCart!.CartItems.Any());
        
        ClearCartCommand = new RelayCommand(_ => 
        {
            // Asks for a Yes/No confirmation only when the cart has items; an empty cart is left
            // untouched.
            if (CurrentCart!.CartItems.Any() && MessageBox.Show("هل أنت متأكد من إفراغ سلة التسوق؟", "تأكيد", MessageBoxButton.YesNo) == MessageBoxResult.Yes) 
            {
                CurrentCart!.CartItems.Clear();
                CurrentCart!.CalculateTotals();
                NotifyCartProperties();
                PaidAmount = 0;
            }
        });

        QuickSaleCommand = new RelayCommand(async _ =>
        {
             // Paying exactly the final total leaves no debt and no change.
             PaidAmount = CurrentCart!.FinalTotal; // Set paid amount to total for immediate processing
             await ProcessSaleAsync();
        }, _ => CurrentCart!.CartItems.Any());

        // Reloads the last sale, its items with their Product, and the customer from the
        // repositories, then prints them. Printing failures are shown to the user and not
        // rethrown.
        PrintLastInvoiceCommand = new RelayCommand(async _ => 
        {
            if (LastSaleId.HasValue) 
            {
                try
                {
                    // Reload sale to get proper navigation properties
                    var sale = await _unitOfWork.Repository<Sale>().GetByIdAsync(LastSaleId.Value);
                    if (sale != null)
                    {
                        var items = await _unitOfWork.Repository<SaleItem>().FindWithIncludesAsync(i => i.SaleId == sale.Id, "Product");
                        var customer = sale.CustomerId.HasValue 
                            ? await _unitOfWork.Repository<Customer>().GetByIdAsync(sale.CustomerId.Value) 
                            : null;
                        await _printService.PrintReceiptAsync(sale, items, customer?.Name);
                    }
                }
                catch (Exception ex) { MessageBox.Show("خطأ في الطباعة: " + ex.Message, "خطأ"); }
            }
            else 
            {
                MessageBox.Show("لا توجد فاتورة سابقة لطباعتها", "تنبيه");
            }
        });

        RemoveCartItemCommand = new RelayCommand(o => 
        {
            if (o is CartItemViewModel item) 
            {
                CurrentCart!.CartItems.Remove(item);
                CurrentCart!.CalculateTotals();
                NotifyCartProperties();
            }
        });

        IncreaseQuantityCommand = new RelayCommand(o =>
        {
            if (o is CartItemViewModel item)
            {
                item.Quantity++;
                CurrentCart!.CalculateTotals();
                NotifyCartProperties();
            }
        });

        DecreaseQuantityCommand = new RelayCommand(o =>
        {
            if (o is CartItemViewModel item)
            {
                // A quantity of 1 or less is removed instead of decreased. For example, a weighted
                // item at 2.5 goes to 1.5, then to 0.5, and the next press removes the line.
                if (item.Quantity > 1)
                {
                    item.Quantity--;
                    CurrentCart!.CalculateTotals();
                    NotifyCartProperties();
                }
                else
                {
                    CurrentCart!.CartItems.Remove(item);
                    CurrentCart!.CalculateTotals();
                    NotifyCartProperties();
                }
            }
        });

        ClearCustomerCommand = new RelayCommand(_ => SelectedCustomer = null);

        // Saves the customer from the dialog, reloads the list, and then selects the entry by Id.
        // The selection is made by Id because the reload replaces the list contents with objects
        // from the repository.
        CreateCustomerCommand = new RelayCommand(async _ => 
        {
            var dialog = new Views.CustomerDialog(null) { Owner = System.Windows.Application.Current.MainWindow };
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var newCustomer = dialog.Customer;
                    await _unitOfWork.Repository<Customer>().AddAsync(newCustomer);
                    await _unitOfWork.SaveChangesAsync();
                    
                    await LoadCustomersAsync();
                    SelectedCustomer = Customers.FirstOrDefault(c => c.Id == newCustomer.Id);
                    Serilog.Log.Information("Quick added customer: {CustomerName}", newCustomer.Name);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Error quick adding customer in POS");
                    MessageBox.Show("خطأ أثناء إضافة العميل: " + ex.Message, "خطأ");
                }
            }
        });

        RefreshProductsCommand = new RelayCommand(async _ => await RefreshAllAsync());

        ShowCustomerDebtCommand = new RelayCommand(_ => 
        {
            if (SelectedCustomer == null) return;
            MessageBox.Show($"العميل: {SelectedCustomer.Name}\nإجمالي الدين الحالي: {SelectedCustomer.CurrentDebt:N2} {CurrencySymbol}", "إحصائيات الدين");
        });

        // The new cart's name uses the current count plus one; with two carts open, the new one is
        // numbered 3. It becomes the current cart at once.
        AddCartCommand = new RelayCommand(_ => 
        {
            var count = Carts.Count + 1;
            var newCart = new PosCartViewModel { CartName = $"سلة {count}" };
            Carts.Add(newCart);
            CurrentCart = newCart;
        });

        RemoveCartCommand = new RelayCommand(o => 
        {
            // The last remaining cart cannot be removed. If the removed cart was current, its left
            // neighbour becomes current. When index 0 is removed, Math.Max(0, -1) selects the cart
            // that has moved into slot 0.
            if (o is PosCartViewModel cart && Carts.Count > 1) 
            {
                var index = Carts.IndexOf(cart);
                Carts.Remove(cart);
                if (CurrentCart == cart) 
                {
                    CurrentCart = Carts[Math.Max(0, index - 1)];
                }
            }
        });

        SwitchCartCommand = new RelayCommand(o => 
        {
            if (o is PosCartViewModel cart) 
            {
                CurrentCart = cart;
            }
        });

        // Needs a selected customer. With PaidAmount set to 0, ProcessSaleAsync records the whole
        // final amount as an on-credit payment.
        ProcessDebtSaleCommand = new RelayCommand(async _ => 
        {
            if (SelectedCustomer == null) 
            {
                MessageBox.Show("يرجى اختيار عميل لإتمام البيع بالدين", "تنبيه");
                return;
            }
            PaidAmount = 0;
            await ProcessSaleAsync();
        }, _ => CurrentCart!.CartItems.Any());
    }

    private async Task LoadSettingsAsync()
    {
        var allowNeg = await _settingsService.GetSettingAsync("AllowNegativeSale", "false");
        // If the stored value does not parse, TryParse writes false, so negative sales stay
        // disallowed.
        bool.TryParse(allowNeg, out _allowNegativeSales);
        OnPropertyChanged(nameof(AllowNegativeSales));

        await LoadCategoriesAsync();
        await LoadCustomersAsync();
        await LoadPinnedProductsAsync();
    }

    private async Task LoadCategoriesAsync()
    {
        try
        {
            var allCategories = await _unitOfWork.Repository<Category>().GetAllAsync();
            Categories.Clear();
            // The entry with Guid.Empty stands for "all categories", and the product filters treat
            // that id as no filter.
            Categories.Add(new CategoryViewModel { Id = Guid.Empty, NameAr = "الكل", NameEn = "All", IsSelected = true });
            
            foreach (var cat in allCategories.OrderBy(x => x.NameAr))
            {
                Categories.Add(new CategoryViewModel { Id = cat.Id, NameAr = cat.NameAr, NameEn = cat.NameEn });
            }
            // Sets the field directly, so this raises no change notification and does not start a
            // product load. LoadPinnedProductsAsync is run separately by the callers.
            _selectedCategory = Categories.FirstOrDefault();
        }
        catch (Exception ex) { Serilog.Log.Error(ex, "Error loading categories in POS"); }
    }

    public CategoryViewModel? SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            if (SetProperty(ref _selectedCategory, value))
            {
                // A null value marks the Guid.Empty ("all") entry as selected.
                foreach (var cat in Categories) cat.IsSelected = (cat.Id == (value?.Id ?? Guid.Empty));
                _ = LoadPinnedProductsAsync();
            }
        }
    }

    private async Task LoadPinnedProductsAsync()
    {
        // Pinned products in the selected category, or all pinned products when no category is set
        // or the "all" entry is selected.
        var products = (await _unitOfWork.Repository<Product>().FindAsync(p => p.IsPinned && (_selectedCategory == null || _selectedCategory.Id == Guid.Empty || (p.CategoryId.HasValue && p.CategoryId == _selectedCategory.Id)))).ToList();
        
        // If nothing is pinned, falls back to up to 50 products of the selected category, pinned
        // or not. With no category set, there is no fallback and the list stays empty.
        if (!products.Any() && _selectedCategory != null)
        {
             products = (await _unitOfWork.Repository<Product>().FindAsync(p => _selectedCategory.Id == Guid.Empty || (p.CategoryId.HasValue && p.CategoryId == _selectedCategory.Id)))
                     .Take(50) // Limit to prevent UI freeze
                     .ToList();
        }
        
        PinnedProducts.Clear();
        foreach (var p in products) PinnedProducts.Add(p);
    }

    private async Task LoadCustomersAsync()
    {
        var customers = await _unitOfWork.Repository<Customer>().GetAllAsync();
        Customers.Clear();
        foreach (var c in customers.OrderBy(x => x.Name)) Customers.Add(c);
    }

    private async Task RefreshAllAsync()
    {
        try
        {
            // Writing the field directly avoids the setter, which would start a product lookup.
            _searchText = string.Empty;
            OnPropertyChanged(nameof(SearchText));
            await LoadCategoriesAsync();
            await LoadPinnedProductsAsync();
            await LoadCustomersAsync();
            OnPropertyChanged(nameof(Categories));
            OnPropertyChanged(nameof(PinnedProducts));
            OnPropertyChanged(nameof(Customers));
        }
        catch (Exception ex) { Serilog.Log.Error(ex, "Error during POS refresh"); }
    }

    /// <summary>
    /// async void: it is started from the SearchText setter and cannot be awaited, so errors are
    /// logged here. Because lookups can overlap, each one captures the text it searches for and
    /// later checks it against the current value.
    /// </summary>
    private async void AddByBarcode()
    {
        var searchText = SearchText;
        if (string.IsNullOrWhiteSpace(searchText)) 
        {
            FoundProducts.Clear();
            OnPropertyChanged(nameof(HasFoundProducts));
            return;
        }

        try
        {
            // Exact match for barcode
            var exactBarcodeMatch = (await _unitOfWork.Repository<Product>().FindAsync(p => p.Barcode == searchText)).FirstOrDefault();
            // If the text changed during the query, a newer lookup is running, so this one stops
            // and leaves the results to it.
            if (searchText != SearchText) return; // A newer search has started: its results win.

            if (exactBarcodeMatch != null)
            {
                AddProductToCart(exactBarcodeMatch);
                // Clearing the text runs the setter again, which empties the found-products list.
                SearchText = string.Empty;
                return;
            }

            // Fuzzy search for Arabic etc.
            var matches = (await _unitOfWork.Repository<Product>().FindAsync(p => 
                p.NameAr.Contains(searchText) || (p.Barcode != null && p.Barcode.Contains(searchText)))).ToList();
            if (searchText != SearchText) return;

            if (!matches.Any())
            {
                FoundProducts.Clear();
                OnPropertyChanged(nameof(HasFoundProducts));
            }
            else
            {
                FoundProducts.Clear();
                
                foreach (var match in matches.Take(15)) FoundProducts.Add(match);
                
                OnPropertyChanged(nameof(HasFoundProducts));
                // NOTE: We do NOT clear SearchText here to allow user to continue typing or select from list.
            }
        }
        catch (Exception ex) { Serilog.Log.Error(ex, "Error searching products in POS"); }
    }

    private void AddProductToCart(Product product)
    {
        var existingItem = CurrentCart!.CartItems.FirstOrDefault(x => x.ProductId == product.Id);
        // Non-weighted products already in the cart have their quantity increased, and a service
        // line keeps the price entered earlier. Each weighted addition becomes a separate line
        // with its own quantity.
        if (existingItem != null && product.Type != Domain.Enums.ProductType.Weighted)
        {
            existingItem.Quantity++;
        }
        else
        {
            decimal quantity = 1;
            if (product.Type == Domain.Enums.ProductType.Weighted)
            {
                var dialog = new Views.QuantityDialog(product.NameAr, 0) { Owner = System.Windows.Application.Current.MainWindow };
                // Cancelling the quantity or price dialog returns before anything is added, and
                // the search text and found list stay as they are.
                if (dialog.ShowDialog() == true) quantity = dialog.Quantity;
                else return;
            }

            decimal price = product.Price;
            if (product.Type == Domain.Enums.ProductType.Service)
            {
                var dialog = new Views.PriceDialog(product.NameAr) { Owner = System.Windows.Application.Current.MainWindow };
                if (dialog.ShowDialog() == true)
                {
                    price = dialog.Price;
                }
                else return;
            }

            var newItem = new CartItemViewModel
            {
                ProductId = product.Id,
                Barcode = product.Barcode ?? string.Empty,
                ProductName = product.NameAr,
                UnitOfMeasure = product.UnitOfMeasure ?? (product.Type == Domain.Enums.ProductType.Service ? "خدمة" : "حبة"),
                Price = price,
                CostPrice = product.CostPrice,
                Quantity = quantity,
                TaxPercentage = _systemSettings.GlobalTaxPercentage,
                DiscountPercentage = 0,
                IsWeightProduct = product.Type == Domain.Enums.ProductType.Weighted
            };
            CurrentCart!.CartItems.Add(newItem);
        }
        CurrentCart!.CalculateTotals();
        NotifyCartProperties();
        // Clears the search, which also closes the found-products list, so the next scan starts
        // fresh.
        SearchText = string.Empty;
        FoundProducts.Clear();
        OnPropertyChanged(nameof(HasFoundProducts));
    }

    private async Task ProcessSaleAsync()
    {
        // Guards against a second checkout while one is running. The finally block resets the flag
        // on every exit path, including the early returns.
        if (IsProcessing) return;

        try
        {
            IsProcessing = true;
            if (!CurrentCart!.CartItems.Any()) return;

            // Ticks / 10000 is the local time in milliseconds, so invoice numbers differ between
            // sales started in different milliseconds.
            var invoiceNumber = $"INV-{DateTime.Now.Ticks / 10000}";
            var user = _identityService.CurrentUser;
            // A missing user is thrown as an exception and reaches the catch below, which shows a
            // message and keeps the cart.
            if (user == null) throw new Exception("يجب وجود مستخدم محمل في النظام");

            var cart = CurrentCart!;
            var subTotalBeforeTax = cart.CartItems.Sum(x => x.SubTotalBeforeTax);
            // Pools the additional discount and the customer discount, then splits the pool among
            // items in proportion to each item's pre-tax subtotal.
            var totalDiscount = cart.AdditionalDiscountAmount + cart.CustomerDiscount;
            decimal totalTax = 0;

            var saleItems = new List<SaleItem>();
            foreach (var item in cart.CartItems)
            {
                // Example: subtotals of 60 and 40 with a discount of 10 give ratios of 0.6 and 0.4
                // and shares of 6 and 4. Nets are 54 and 36; at 15% tax, item taxes are 8.10 and
                // 5.40, for a total tax of 13.50.
                var ratio = subTotalBeforeTax > 0 ? (item.SubTotalBeforeTax / subTotalBeforeTax) : 0;
                var itemDiscount = Math.Round(totalDiscount * ratio, 2);
                var itemNetTotal = item.SubTotalBeforeTax - itemDiscount;
                
                // Final safety check for item total
                if (item.SubTotalBeforeTax > 0 && itemNetTotal < 0)
                    itemNetTotal = 0;

                var itemTax = Math.Round(itemNetTotal * (item.TaxPercentage / 100m), 2);
                totalTax += itemTax;

                saleItems.Add(new SaleItem
                {
                    ProductId = item.ProductId,
                    Quantity = item.Quantity,
                    UnitPrice = item.Price,
                    CostPrice = item.CostPrice,
                    Discount = itemDiscount / (item.Quantity != 0 ? item.Quantity : 1),
                    Total = itemNetTotal 
                });
            }

            // Uses the pooled discount rather than the sum of the rounded item shares. With the
            // example above, the result is 100 - 10 + 13.50 = 103.50.
            var finalAmount = Math.Round(subTotalBeforeTax - totalDiscount + totalTax, 2);
            
            if (subTotalBeforeTax > 0 && finalAmount < 0)
                finalAmount = 0;

            var cartPaid = cart.PaidAmount;

            // Auto-paid for POS convenience unless it's explicitly a debt sale
            if (cart.SelectedCustomer == null && cartPaid <= 0)
            {
                cartPaid = finalAmount;
            }

            decimal debtAmount = finalAmount > cartPaid ? (finalAmount - cartPaid) : 0;
            // Payment is capped at the final amount, so overpayment is not stored. The change
            // shown to the user comes from the cart's own ChangeAmount.
            decimal paidAmount = Math.Min(cartPaid, finalAmount);

            // Debt sales require a customer.
            if (debtAmount > 0 && cart.SelectedCustomer == null)
            {
                MessageBox.Show("يجب اختيار عميل للبيع بالآجل!", "تنبيه");
                return;
            }

            var sale = new Sale
            {
                InvoiceNumber = invoiceNumber,
                SaleDate = DateTime.UtcNow,
                TotalAmount = subTotalBeforeTax,
                DiscountAmount = totalDiscount,
                TaxAmount = totalTax, // Calculated on DISCOUNTED total
                FinalAmount = finalAmount,
                CurrencySymbol = CurrencySymbol,
                CustomerId = cart.SelectedCustomer?.Id,
                UserId = user.Id,
                Items = saleItems,
                Payments = new List<Domain.Entities.Payment>()
            };

            // The sale gets at most one cash line and one on-credit line. For example, a final of
            // 103.50 with 50 paid records cash 50 and credit 53.50.
            if (paidAmount > 0)
            {
                sale.Payments.Add(new Domain.Entities.Payment { Amount = paidAmount, Method = Domain.Entities.PaymentMethod.Cash });
            }

            if (debtAmount > 0)
            {
                sale.Payments.Add(new Domain.Entities.Payment { Amount = debtAmount, Method = Domain.Entities.PaymentMethod.OnCredit });
            }

            await _saleService.ProcessSaleAsync(sale);
            // Set only after the sale service returns, so the print-last-invoice command never
            // points to a sale that failed to save.
            LastSaleId = sale.Id;
            var messageText = "تمت عملية البيع بنجاح";
            if (cart.ChangeAmount > 0) 
                messageText += $"\nالباقي: {cart.ChangeAmount:N2} {CurrencySymbol}";
            else if (debtAmount > 0)
                messageText += $"\nتم تسجيل دين: {debtAmount:N2} {CurrencySymbol}";

            MessageBox.Show(messageText, "نجاح");

            // Reads the flag from the system settings, not this view model's AutoPrint property.
            // Items are reloaded so each one carries its Product for the receipt.
            if (_systemSettings.AutoPrint)
            {
                // The sale is stored: a failed print must not keep the cart for a second sale.
                try
                {
                    var items = await _unitOfWork.Repository<SaleItem>().FindWithIncludesAsync(i => i.SaleId == sale.Id, "Product");
                    await _printService.PrintReceiptAsync(sale, items, cart.SelectedCustomer?.Name);
                }
                catch (Exception ex) { MessageBox.Show("تم حفظ البيع ولكن تعذرت الطباعة: " + ex.Message, "خطأ"); }
            }
            
            // With several carts open, remove the completed cart
            if (Carts.Count > 1)
            {
                var index = Carts.IndexOf(cart);
                Carts.Remove(cart);
                CurrentCart = Carts[Math.Max(0, index - 1)];
            }
            else
            {
                cart.CartItems.Clear();
                cart.CalculateTotals();
                cart.PaidAmount = 0;
                cart.AdditionalDiscount = 0;
                cart.SelectedCustomer = null;
                NotifyCartProperties();
            }

            // Clearing the search runs a lookup with empty text, which empties any listed matches.
            SearchText = string.Empty;
        }
        catch (Exception ex) { MessageBox.Show("خطأ في إتمام البيع: " + ex.Message, "خطأ"); }
        finally { IsProcessing = false; }
    }
}
