/*
 * Backs a suppliers screen: every supplier is loaded with its purchases into the _allSuppliers
 * cache, and the bound Suppliers list is rebuilt from that cache, filtered by name and sorted.
 * Adding a supplier or recording a payment goes through a modal dialog and saves through the
 * shared unit of work. The whole list is then reloaded so totals and balances are recomputed from
 * stored data. The history view combines payments queried from the database with the cached
 * purchases of the selected row and shows them in a message box. SupplierDisplayItem is the
 * flattened row the list binds to, and it keeps its Supplier entity so changes can be written
 * back.
 */
using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;
using Welredex.WPF.ViewModels;
using Welredex.WPF.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Welredex.WPF.ViewModels
{
    public class SuppliersViewModel : ViewModelBase
    {
        private readonly IUnitOfWork _unitOfWork;
        /// <summary>
        /// Replaced as a whole on every filter pass rather than edited in place, so bindings pick
        /// up the new rows through the Suppliers change notification.
        /// </summary>
        private ObservableCollection<SupplierDisplayItem> _suppliers = new();
        private SupplierDisplayItem? _selectedSupplier;
        private string _searchText = string.Empty;
        /// <summary>
        /// Unfiltered result of the last load; filtering reads only this list, so typing in the
        /// search box never queries the database.
        /// </summary>
        private List<Supplier> _allSuppliers = new();
        private readonly Welredex.WPF.Services.SystemSettings _systemSettings;

        public ObservableCollection<SupplierDisplayItem> Suppliers
        {
            get => _suppliers;
            set => SetProperty(ref _suppliers, value);
        }

        public SupplierDisplayItem? SelectedSupplier
        {
            get => _selectedSupplier;
            set => SetProperty(ref _selectedSupplier, value);
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                // SetProperty returns false when the text is unchanged, so filtering runs only on
                // a real edit.
                if (SetProperty(ref _searchText, value))
                {
                    FilterSuppliers();
                }
            }
        }

        public ICommand AddSupplierCommand { get; }
        public ICommand RecordPaymentCommand { get; }
        public ICommand ViewHistoryCommand { get; }
        public ICommand RefreshCommand { get; }

        public string CurrencySymbol => _systemSettings.CurrencySymbol;

        public SuppliersViewModel(IUnitOfWork unitOfWork, Welredex.WPF.Services.SystemSettings systemSettings)
        {
            _unitOfWork = unitOfWork;
            _systemSettings = systemSettings;
            // Re-raises the settings change under this view model's own property name so currency
            // labels bound here refresh; changes to any other setting are ignored.
            _systemSettings.PropertyChanged += (s, e) => { if (e.PropertyName == "CurrencySymbol") OnPropertyChanged(nameof(CurrencySymbol)); };
            AddSupplierCommand = new RelayCommand(async o => await AddSupplier());
            RecordPaymentCommand = new RelayCommand(async o => await RecordPayment());
            ViewHistoryCommand = new RelayCommand(async o => await ViewHistory());
            RefreshCommand = new RelayCommand(async o => await LoadSuppliersAsync());

            // The constructor cannot await, so the first load runs without being awaited and the
            // list stays empty until the query completes.
            _ = LoadSuppliersAsync();
        }

        public async Task LoadSuppliersAsync()
        {
            // Purchases are included so FilterSuppliers can total them and ViewHistory can list
            // them without another query.
            _allSuppliers = (await _unitOfWork.Repository<Supplier>()
                .GetWithIncludesAsync("Purchases")).ToList();

            FilterSuppliers();
        }

        private void FilterSuppliers()
        {
            var filtered = _allSuppliers.AsEnumerable();

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // Case-insensitive substring match on Name only; empty or whitespace-only search
                // text keeps every supplier.
                filtered = filtered.Where(s =>
                    s.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
            }

            // Both totals are summed from the loaded purchases, while Balance is the value stored
            // on the supplier; a null Purchases collection gives 0 for both totals.
            var suppliersList = filtered.Select(s => new SupplierDisplayItem
            {
                Id = s.Id,
                Name = s.Name,
                Phone = s.Phone ?? "",
                ContactPerson = s.ContactPerson ?? "",
                TotalPurchases = s.Purchases?.Sum(p => p.TotalAmount) ?? 0,
                TotalPaid = s.Purchases?.Sum(p => p.PaidAmount) ?? 0,
                Balance = s.Balance,
                Supplier = s
            }).ToList();

            // Sorting happens after filtering and projection, so the displayed order is always by
            // name regardless of load order.
            Suppliers = new ObservableCollection<SupplierDisplayItem>(
                suppliersList.OrderBy(s => s.Name));
        }

        private async Task AddSupplier()
        {
            var dialog = new Views.SupplierDialog();

            // ShowDialog returns false or null on cancel, so only an explicit true adds the
            // supplier.
            if (dialog.ShowDialog() == true)
            {
                var supplier = dialog.Supplier;

                // Add and save, then reload so the new supplier appears in its sorted position
                // with computed totals.
                await _unitOfWork.Repository<Supplier>().AddAsync(supplier);
                await _unitOfWork.SaveChangesAsync();

                await LoadSuppliersAsync();
            }
        }

        private async Task RecordPayment()
        {
            if (SelectedSupplier == null)
            {
                System.Windows.MessageBox.Show("يرجى اختيار مورد أولاً", "تنبيه");
                return;
            }

            // A zero or negative balance stops the payment here, so the dialog only opens when
            // something is owed.
            if (SelectedSupplier.Balance <= 0)
            {
                System.Windows.MessageBox.Show("لا يوجد رصيد مستحق لهذا المورد", "تنبيه");
                return;
            }

            var dialog = new Views.PaymentDialog(SelectedSupplier.Name, SelectedSupplier.Balance);

            if (dialog.ShowDialog() == true)
            {
                // Enum.Parse throws if the dialog's Method text is not a PaymentMethod member
                // name. The date is stored in UTC and converted with ToLocalTime when the history
                // is shown.
                var payment = new SupplierPayment
                {
                    SupplierId = SelectedSupplier.Id,
                    Amount = dialog.Amount,
                    Method = Enum.Parse<PaymentMethod>(dialog.Method),
                    ReferenceNumber = dialog.ReferenceNumber,
                    Notes = dialog.Notes,
                    PaymentDate = DateTime.UtcNow
                };

                await _unitOfWork.Repository<SupplierPayment>().AddAsync(payment);

                // تحديث رصيد المورد
                SelectedSupplier.Supplier.Balance = Math.Max(0, SelectedSupplier.Balance - dialog.Amount);
                // The balance set just above is clamped at zero: with a balance of 500 and a
                // payment of 650, Math.Max(0, -150) stores 0. The tracked entity behind the row is
                // updated, not the display row.
                _unitOfWork.Repository<Supplier>().Update(SelectedSupplier.Supplier);

                // One SaveChangesAsync call persists both the new payment and the changed balance,
                // and the reload then rebuilds the rows with the new figures.
                await _unitOfWork.SaveChangesAsync();
                await LoadSuppliersAsync();

                System.Windows.MessageBox.Show(
                    $"تم تسجيل دفعة بمبلغ {dialog.Amount:N2} بنجاح",
                    "تم");
            }
        }

        private async Task ViewHistory()
        {
            if (SelectedSupplier == null)
            {
                System.Windows.MessageBox.Show("يرجى اختيار مورد أولاً", "تنبيه");
                return;
            }

            // Payments are queried fresh, while purchases below come from the list cached by the
            // last load.
            var payments = await _unitOfWork.Repository<SupplierPayment>()
                .FindAsync(p => p.SupplierId == SelectedSupplier.Id);

            // The selected row was built from _allSuppliers, so First finds its entity there; a
            // null Purchases collection is treated as empty.
            var purchases = _allSuppliers.First(s => s.Id == SelectedSupplier.Id).Purchases ??
                new List<Purchase>();

            // Type tags each entry as a payment or a purchase; it is carried in the tuple but not
            // printed.
            var history = new List<(DateTime Date, string Description, decimal Amount, string Type)>();

            foreach (var payment in payments)
            {
                history.Add((
                    payment.PaymentDate.ToLocalTime(),
                    $"دفعة - {payment.Method}",
                    payment.Amount,
                    "PAY"
                ));
            }

            foreach (var purchase in purchases)
            {
                history.Add((
                    purchase.PurchaseDate.ToLocalTime(),
                    "شراء - " + purchase.ReferenceNumber,
                    purchase.TotalAmount,
                    "PUR"
                ));
            }

            // When there are neither payments nor purchases, a notice is shown instead of an empty
            // list.
            if (!history.Any())
            {
                System.Windows.MessageBox.Show("لا توجد حركات مسجلة لهذا المورد", "سجل الحركات");
                return;
            }

            // Entries are shown newest first, one per line, with the amount in N2 format, e.g.
            // 1234.5 prints as 1,234.50 in a culture that groups with commas.
            var historyText = string.Join("\n", history
                .OrderByDescending(h => h.Date)
                .Select(h => $"• {h.Date:yyyy/MM/dd} | {h.Description} | {h.Amount:N2}"));

            System.Windows.MessageBox.Show(
                $"سجل حركات المورد: {SelectedSupplier.Name}\n\n{historyText}",
                "سجل الحركات");
        }
    }

    /// <summary>
    /// Flat row for the supplier list. Its properties raise no change notifications, so shown
    /// values change only when FilterSuppliers builds a new row.
    /// </summary>
    public class SupplierDisplayItem : ViewModelBase
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string ContactPerson { get; set; } = string.Empty;
        public decimal TotalPurchases { get; set; }
        public decimal TotalPaid { get; set; }
        public decimal Balance { get; set; }
        /// <summary>
        /// Tracked entity behind the row, used by RecordPayment to write the new balance back.
        /// </summary>
        public Supplier Supplier { get; set; } = null!;

        /// <summary>
        /// Text picked by the sign of Balance, with separate labels for positive, negative and
        /// zero.
        /// </summary>
        public string BalanceStatus => Balance switch
        {
            > 0 => "نحن مدينون",
            < 0 => "لنا رصيد",
            _ => "صفر"
        };
    }
}
