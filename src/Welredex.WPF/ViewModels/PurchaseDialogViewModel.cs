/*
 * Drives a purchase entry dialog. It loads suppliers, searches products as the user types, and
 * keeps purchase lines whose PropertyChanged events recompute the total, which the paid amount
 * follows until the user sets a different value. On save it builds a received Purchase from the
 * lines and passes it to PurchaseService, then closes the window whose DataContext is this view
 * model. PurchaseItemViewModel is one line: a product snapshot with an editable quantity and unit
 * cost.
 */
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;
using Welredex.Application.Services;
using System.Windows;
using Welredex.WPF.Services;

namespace Welredex.WPF.ViewModels;

public class PurchaseDialogViewModel : ViewModelBase
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly PurchaseService _purchaseService;
    private readonly IdentityService _identityService;
    private Supplier? _selectedSupplier;
    private decimal _paidAmount;
    private decimal _totalAmount;
    private string _searchText = string.Empty;
    
    public ObservableCollection<Supplier> Suppliers { get; } = new();
    public ObservableCollection<Product> FoundProducts { get; } = new();
    public ObservableCollection<PurchaseItemViewModel> PurchaseItems { get; } = new();

    /// <summary>
    /// Changes to FoundProducts do not raise this on their own, so the search code raises it after
    /// each change to the collection.
    /// </summary>
    public bool HasFoundProducts => FoundProducts.Any();

    private readonly SystemSettings _systemSettings;
    public string CurrencySymbol => _systemSettings.CurrencySymbol;

    public Supplier? SelectedSupplier
    {
        get => _selectedSupplier;
        set => SetProperty(ref _selectedSupplier, value);
    }

    public decimal PaidAmount
    {
        get => _paidAmount;
        set { if (SetProperty(ref _paidAmount, value)) OnPropertyChanged(nameof(RemainingAmount)); }
    }

    public decimal TotalAmount
    {
        get => _totalAmount;
        set { if (SetProperty(ref _totalAmount, value)) OnPropertyChanged(nameof(RemainingAmount)); }
    }

    /// <summary>
    /// This is negative when more is paid than the total; both setters raise it.
    /// </summary>
    public decimal RemainingAmount => TotalAmount - PaidAmount;

    private string _productSearchText = string.Empty;
    public string ProductSearchText
    {
        get => _productSearchText;
        set
        {
            if (SetProperty(ref _productSearchText, value))
            {
                // The search is started without awaiting, once per text change. Overlapping
                // searches are settled by the check after the query.
                SearchProductsAsync();
            }
        }
    }

    public ICommand AddProductCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand RemoveItemCommand { get; }
    public ICommand IncreaseQuantityCommand { get; }
    public ICommand DecreaseQuantityCommand { get; }

    public PurchaseDialogViewModel(IUnitOfWork unitOfWork, PurchaseService purchaseService, SystemSettings systemSettings, IdentityService identityService)
    {
        _unitOfWork = unitOfWork;
        _purchaseService = purchaseService;
        _identityService = identityService;
        _systemSettings = systemSettings;
        _systemSettings.PropertyChanged += (s, e) => 
        {
            if (e.PropertyName == nameof(Services.SystemSettings.CurrencySymbol))
            {
                OnPropertyChanged(nameof(CurrencySymbol));
            }
        };

        // These casts assume the parameter type, so any other object throws InvalidCastException.
        AddProductCommand = new RelayCommand(o => AddProduct((Product)o));
        RemoveItemCommand = new RelayCommand(o => RemoveItem((PurchaseItemViewModel)o));
        IncreaseQuantityCommand = new RelayCommand(o => {
            if (o is PurchaseItemViewModel item) {
                item.Quantity++;
                CalculateTotal();
            }
        });
        DecreaseQuantityCommand = new RelayCommand(o => {
            if (o is PurchaseItemViewModel item) {
                // A line never reaches zero: at quantity 1 or less the line is removed, while
                // quantity 3 becomes 2.
                if (item.Quantity > 1) {
                    item.Quantity--;
                    CalculateTotal();
                } else {
                    RemoveItem(item);
                }
            }
        });
        SaveCommand = new RelayCommand(
            async o => await SavePurchaseAsync(),
            o => SelectedSupplier != null && PurchaseItems.Any()
        );

        // The constructor does not wait for this load; suppliers appear later and the first one is
        // then selected.
        LoadInitialDataAsync();
    }

    private async Task LoadInitialDataAsync()
    {
        var suppliers = await _unitOfWork.Repository<Supplier>().GetAllAsync();
        foreach (var s in suppliers.OrderBy(x => x.Name)) Suppliers.Add(s);
        // Suppliers are sorted by name and the first is preselected. With no suppliers this is
        // null, and saving stays disabled.
        SelectedSupplier = Suppliers.FirstOrDefault();
    }

    private async Task SearchProductsAsync()
    {
        var searchText = ProductSearchText;
        // Blank text or a single character clears the results instead of querying; for example "a"
        // clears and "ab" searches.
        if (string.IsNullOrWhiteSpace(searchText) || searchText.Length < 2)
        {
            FoundProducts.Clear();
            OnPropertyChanged(nameof(HasFoundProducts));
            return;
        }
        try
        {
            var products = await _unitOfWork.Repository<Product>().FindAsync(
                p => p.NameAr.Contains(searchText) || (p.Barcode != null && p.Barcode.Contains(searchText))
            );
            if (searchText != ProductSearchText) return; // A newer search has started: its results win.
            FoundProducts.Clear();
            // Only the first 10 matches are shown, but the whole match set is fetched before being
            // cut.
            foreach (var p in products.Take(10)) FoundProducts.Add(p);
            OnPropertyChanged(nameof(HasFoundProducts));
        }
        catch (Exception ex) { Serilog.Log.Error(ex, "Error searching products for purchase"); }
    }

    private void AddProduct(Product product)
    {
        // Adding a product that is already listed raises that line's quantity by one instead of
        // adding a second line.
        var existing = PurchaseItems.FirstOrDefault(x => x.ProductId == product.Id);
        if (existing != null)
        {
            existing.Quantity += 1;
        }
        else
        {
            var item = new PurchaseItemViewModel(product);
            // Recomputes the total on any property change of the line, so grid edits to quantity
            // or unit cost update it too.
            item.PropertyChanged += (s, e) => CalculateTotal();
            PurchaseItems.Add(item);
        }
        CalculateTotal();
        // When the text actually changes, the setter starts a search that clears the results and
        // raises HasFoundProducts. The Clear below empties the list immediately either way.
        ProductSearchText = string.Empty;
        FoundProducts.Clear();
    }

    private void RemoveItem(PurchaseItemViewModel item)
    {
        PurchaseItems.Remove(item);
        CalculateTotal();
    }

    /// <summary>
    /// For example, with a total of 100 and paid 100, adding a 50 line makes both 150. If paid was
    /// set to 60, it stays 60 and the remainder becomes 90. A paid amount of 0 also follows the
    /// total.
    /// </summary>
    private void CalculateTotal()
    {
        // The paid amount follows the total until the user sets another.
        var paidFollowsTotal = PaidAmount == 0 || PaidAmount == TotalAmount;
        TotalAmount = PurchaseItems.Sum(x => x.Total);
        if (paidFollowsTotal) PaidAmount = TotalAmount;
    }

    private async Task SavePurchaseAsync()
    {
        try
        {
            var user = _identityService.CurrentUser;
            // Saving requires a signed-in user; otherwise the message is shown through the catch
            // below.
            if (user == null) throw new Exception("يجب وجود مستخدم محمل");

            // Only a positive remainder is reported as supplier debt; an overpayment produces no
            // extra message.
            decimal debtAmount = TotalAmount - PaidAmount;

            // The reference number uses the local time to the second, and the purchase is stored
            // as already received at that moment.
            var purchase = new Purchase
            {
                ReferenceNumber = $"PUR-{DateTime.Now:yyyyMMddHHmmss}",
                PurchaseDate = DateTime.Now,
                SupplierId = SelectedSupplier!.Id,
                UserId = user.Id,
                TotalAmount = TotalAmount,
                PaidAmount = this.PaidAmount,
                IsReceived = true,
                ReceivedDate = DateTime.Now,
                Items = PurchaseItems.Select(i => new PurchaseItem
                {
                    ProductId = i.ProductId,
                    Quantity = i.Quantity,
                    UnitCost = i.UnitCost
                }).ToList()
            };

            // Persistence and any stock or debt handling happen inside PurchaseService; if it
            // throws, no success message is shown and the dialog stays open.
            await _purchaseService.ProcessPurchaseAsync(purchase); 
            
            string message = "تم حفظ المشتريات بنجاح";
            if (debtAmount > 0)
            {
                message += $"\nتم تسجيل دين للمورد: {debtAmount:N2} {CurrencySymbol}";
            }
            
            MessageBox.Show(message, "تم");
            // The dialog is located by its DataContext. Setting DialogResult to true tells the
            // ShowDialog caller the purchase was saved; if no such window is found, nothing
            // closes.
            var window = System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.DataContext == this);
            if (window != null) { window.DialogResult = true; window.Close(); }
        }
        catch (Exception ex) { MessageBox.Show("خطأ في حفظ المشتريات: " + ex.Message, "خطأ"); }
    }
}

public class PurchaseItemViewModel : ViewModelBase
{
    public Guid ProductId { get; }
    public string ProductName { get; }
    
    /// <summary>
    /// A new line starts with one unit.
    /// </summary>
    private decimal _quantity = 1;
    public decimal Quantity 
    { 
        get => _quantity; 
        set { if (SetProperty(ref _quantity, value)) OnPropertyChanged(nameof(Total)); }
    }
    
    private decimal _unitCost;
    public decimal UnitCost 
    { 
        get => _unitCost; 
        set { if (SetProperty(ref _unitCost, value)) OnPropertyChanged(nameof(Total)); }
    }
    
    /// <summary>
    /// For example, 3 units at 12.50 give 37.50. Both setters raise this, which in turn triggers
    /// the owner's total recalculation.
    /// </summary>
    public decimal Total => Quantity * UnitCost;

    public PurchaseItemViewModel(Product product)
    {
        ProductId = product.Id;
        ProductName = product.NameAr;
        // The unit cost starts from the product's cost price and can then be edited on the line
        // without changing the product.
        UnitCost = product.CostPrice;
    }
}
