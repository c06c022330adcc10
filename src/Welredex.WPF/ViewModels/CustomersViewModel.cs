/*
 * Shows the customer list with totals and balances, and handles adding, editing, deleting,
 * recording settlement payments and opening a statement. LoadCustomersAsync reads customers with
 * their sales and sale payments, plus every settlement payment, into two cached lists.
 * FilterCustomers builds the display rows from those caches, so typing in the search box never
 * goes back to the database. Each write action saves through the shared unit of work and then
 * reloads both caches.
 */
using System.Collections.ObjectModel;
using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;
using Welredex.WPF.Views;
using System.Windows.Input;

namespace Welredex.WPF.ViewModels;

public class CustomersViewModel : ViewModelBase
{
    private readonly IUnitOfWork _unitOfWork;
    private string _searchText = string.Empty;
    private List<Customer> _allCustomers = new();
    private List<CustomerPayment> _allPayments = new();
    private ObservableCollection<CustomerDisplayItem> _customers = new();
    private CustomerDisplayItem? _selectedCustomer;

    public ObservableCollection<CustomerDisplayItem> Customers
    {
        get => _customers;
        set => SetProperty(ref _customers, value);
    }

    public CustomerDisplayItem? SelectedCustomer
    {
        get => _selectedCustomer;
        set => SetProperty(ref _selectedCustomer, value);
    }

    public string SearchText
    {
        get => _searchText;
        // SetProperty's result is checked so the list is rebuilt only when the text actually
        // changes.
        set { if (SetProperty(ref _searchText, value)) FilterCustomers(); }
    }

    public ICommand AddCustomerCommand { get; }
    public ICommand EditCustomerCommand { get; }
    public ICommand DeleteCustomerCommand { get; }
    public ICommand RecordPaymentCommand { get; }
    public ICommand ViewHistoryCommand { get; }

    public CustomersViewModel(IUnitOfWork unitOfWork)
    {
        _unitOfWork = unitOfWork;
        AddCustomerCommand = new RelayCommand(async _ => await AddCustomer());
        EditCustomerCommand = new RelayCommand(async _ => await EditCustomer());
        DeleteCustomerCommand = new RelayCommand(async _ => await DeleteCustomer());
        RecordPaymentCommand = new RelayCommand(async _ => await RecordPayment());
        ViewHistoryCommand = new RelayCommand(async _ => await ViewHistory());
        _ = LoadCustomersAsync();
    }

    public async Task LoadCustomersAsync()
    {
        // Sales and their Payments must be included because FilterCustomers totals them from
        // memory.
        var customers = await _unitOfWork.Repository<Customer>().GetWithIncludesAsync("Sales", "Sales.Payments");
        var allPayments = await _unitOfWork.Repository<CustomerPayment>().GetAllAsync();
        _allCustomers = customers.ToList();
        _allPayments = allPayments.ToList();
        FilterCustomers(_allPayments);
    }

    private void FilterCustomers(List<CustomerPayment>? allPayments = null)
    {
        // Calls from the SearchText setter pass nothing and fall back to the cached settlement
        // payments.
        allPayments ??= _allPayments;
        var filtered = _allCustomers.AsEnumerable();
        // A name matches ignoring case; a phone matches by plain substring, and customers without
        // a phone can match by name only.
        if (!string.IsNullOrWhiteSpace(SearchText))
            filtered = filtered.Where(c => c.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                                          (c.Phone != null && c.Phone.Contains(SearchText)));

        // TotalPaid counts payments on non-voided sales except OnCredit, plus every settlement
        // payment for the customer. These are the same sources the statement uses, so the two
        // balances agree.
        var items = filtered.Select(c => new CustomerDisplayItem
            {
                Id = c.Id,
                Name = c.Name,
                Phone = c.Phone ?? "",
                Email = c.Email ?? "",
                Address = c.Address ?? "",
                DiscountPercentage = c.DiscountPercentage,
                TotalPurchases = c.Sales?.Where(s => !s.IsVoided).Sum(s => s.FinalAmount) ?? 0,
                TotalPaid = (c.Sales?.Where(s => !s.IsVoided)
                                     .SelectMany(s => s.Payments ?? new List<Welredex.Domain.Entities.Payment>())
                                     .Where(p => p.Method != Welredex.Domain.Entities.PaymentMethod.OnCredit)
                                     .Sum(p => p.Amount) ?? 0) + 
                            (allPayments?.Where(p => p.CustomerId == c.Id).Sum(p => p.Amount) ?? 0),
                Customer = c
            }).ToList();

        // Example: purchases of 1500, 500 paid at sale and a 300 settlement give a balance of 700;
        // a negative balance means the customer paid more than they bought.
        foreach (var item in items) item.Balance = item.TotalPurchases - item.TotalPaid;
        Customers = new ObservableCollection<CustomerDisplayItem>(items.OrderBy(c => c.Name));
    }

    private async Task AddCustomer()
    {
        var dialog = new CustomerDialog(null);
        if (dialog.ShowDialog() == true)
        {
            await _unitOfWork.Repository<Customer>().AddAsync(dialog.Customer);
            await _unitOfWork.SaveChangesAsync();
            await LoadCustomersAsync();
        }
    }

    private async Task EditCustomer()
    {
        if (SelectedCustomer == null) return;
        // The dialog receives the Customer instance held in the cached list; cancelling calls
        // DiscardChangesAsync instead of saving.
        var dialog = new CustomerDialog(SelectedCustomer.Customer);
        if (dialog.ShowDialog() == true)
        {
            _unitOfWork.Repository<Customer>().Update(dialog.Customer);
            await _unitOfWork.SaveChangesAsync();
            await LoadCustomersAsync();
        }
        else await _unitOfWork.DiscardChangesAsync();
    }

    private async Task DeleteCustomer()
    {
        if (SelectedCustomer == null) return;
        if (System.Windows.MessageBox.Show("هل أنت متأكد من حذف هذا العميل؟", "تأكيد الحذف",
            System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.Yes)
        {
            _unitOfWork.Repository<Customer>().Remove(SelectedCustomer.Customer);
            await _unitOfWork.SaveChangesAsync();
            await LoadCustomersAsync();
        }
    }

    private async Task RecordPayment()
    {
        if (SelectedCustomer == null)
        {
            System.Windows.MessageBox.Show("يرجى اختيار عميل أولاً", "تنبيه");
            return;
        }

        // A settlement can only be recorded while the computed balance is positive, and the dialog
        // is given that balance.
        if (SelectedCustomer.Balance <= 0)
        {
            System.Windows.MessageBox.Show("لا يوجد رصيد مستحق على هذا العميل", "تنبيه");
            return;
        }

        var dialog = new PaymentDialog(SelectedCustomer.Name, SelectedCustomer.Balance);
        // On confirmation the dialog's Method text is parsed with Enum.Parse, which throws when it
        // names no PaymentMethod member; the payment is stamped with the current UTC time.
        if (dialog.ShowDialog() == true)
        {
            // تسجيل الدفعة في جدول منفصل للتسويات (لا تؤثر على المبالغ المدفوعة في الفواتير)
            var payment = new CustomerPayment
            {
                CustomerId = SelectedCustomer.Id,
                Amount = dialog.Amount,
                Method = Enum.Parse<PaymentMethod>(dialog.Method),
                ReferenceNumber = dialog.ReferenceNumber,
                Notes = dialog.Notes,
                PaymentDate = DateTime.UtcNow
            };

            await _unitOfWork.Repository<CustomerPayment>().AddAsync(payment);
            
            // تحديث الدين في جدول العملاء
            SelectedCustomer.Customer.CurrentDebt = Math.Max(0, SelectedCustomer.Balance - dialog.Amount);
            // CurrentDebt is clamped at zero, so a balance of 700 and a payment of 900 store 0.
            // The displayed Balance is not read from CurrentDebt but recomputed from sales and
            // settlements on reload.
            _unitOfWork.Repository<Customer>().Update(SelectedCustomer.Customer);
            
            // A single SaveChangesAsync call writes both the new payment and the customer update.
            await _unitOfWork.SaveChangesAsync();

            await LoadCustomersAsync();
            System.Windows.MessageBox.Show($"تم تسجيل دفعة بمبلغ {dialog.Amount:N2} بنجاح", "تم");
        }
    }

    private async Task ViewHistory()
    {
        if (SelectedCustomer == null)
        {
            System.Windows.MessageBox.Show("يرجى اختيار عميل أولاً", "تنبيه");
            return;
        }

        // The statement view model starts loading on its own and shares this unit of work; the
        // dialog is modal and owned by the main window.
        var statementVm = new CustomerStatementViewModel(_unitOfWork, SelectedCustomer.Id, SelectedCustomer.Name);
        var dialog = new CustomerStatementDialog(statementVm) { Owner = System.Windows.Application.Current.MainWindow };
        dialog.ShowDialog();
        // Nothing is awaited before this, so it only lets the method keep its async Task
        // signature.
        await Task.CompletedTask;
    }
}

/// <summary>
/// One grid row; FilterCustomers fills Balance after construction, and BalanceStatus labels it by
/// sign as positive, negative or zero.
/// </summary>
public class CustomerDisplayItem : ViewModelBase
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public decimal DiscountPercentage { get; set; }
    public decimal TotalPurchases { get; set; }
    public decimal TotalPaid { get; set; }
    public decimal Balance { get; set; }
    public Customer Customer { get; set; } = null!;
    public string BalanceStatus => Balance > 0 ? "مدين" : Balance < 0 ? "دائن" : "صفر";
}
