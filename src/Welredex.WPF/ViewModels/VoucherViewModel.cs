/*
 * Backs a form for receipt and payment vouchers. The constructor starts loading accounts,
 * customers and suppliers into the bound lists, then picks a default main account and a generated
 * voucher number. Save builds a Voucher from the form fields and passes it to
 * AccountingService.ProcessVoucherAsync. After that, amount and description are cleared and a new
 * number is generated for the next entry. Main accounts are limited to non-group asset accounts,
 * while the contra list holds every non-group account. Saving is allowed only when the amount is
 * positive and both accounts are chosen.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Welredex.Application.Services;
using Welredex.Domain.Entities;
using Welredex.Domain.Enums;
using Welredex.Domain.Interfaces;
using Welredex.WPF.Services;
using Welredex.WPF.Views;

namespace Welredex.WPF.ViewModels
{
    public class VoucherViewModel : ViewModelBase
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly AccountingService _accountingService;
        private readonly Welredex.WPF.Services.SystemSettings _systemSettings;

        public string CurrencySymbol => _systemSettings.CurrencySymbol;

        private VoucherType _selectedType = VoucherType.Receipt;
        private decimal _amount;
        private string _description = string.Empty;
        private string _voucherNumber = string.Empty;
        private DateTime _date = DateTime.Now;
        private Account? _selectedMainAccount;
        private Account? _selectedContraAccount;
        private Customer? _selectedCustomer;
        private Supplier? _selectedSupplier;

        public VoucherType SelectedType
        {
            get => _selectedType;
            set
            {
                // IsReceipt and IsPayment are derived from SelectedType, so both are raised here
                // to keep radio buttons bound to them in step.
                if (SetProperty(ref _selectedType, value))
                {
                    OnPropertyChanged(nameof(IsReceipt));
                    OnPropertyChanged(nameof(IsPayment));
                }
            }
        }

        public bool IsReceipt
        {
            get => SelectedType == VoucherType.Receipt;
            // Setting false does nothing, so only the button being checked changes the type and
            // the one being unchecked cannot reset it.
            set { if (value) SelectedType = VoucherType.Receipt; }
        }

        public bool IsPayment
        {
            get => SelectedType == VoucherType.Payment;
            set { if (value) SelectedType = VoucherType.Payment; }
        }

        public string AmountText
        {
            // Shown in N2 format, e.g. 1500 becomes 1,500.00 in a culture that groups with commas.
            get => _amount.ToString("N2");
            set
            {
                // Text that fails to parse leaves the previous amount as it was. There is no
                // equality check, so every successful parse raises the notification.
                if (decimal.TryParse(value, out var amount))
                {
                    _amount = amount;
                    OnPropertyChanged();
                }
            }
        }

        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }

        public string VoucherNumber
        {
            get => _voucherNumber;
            set => SetProperty(ref _voucherNumber, value);
        }

        public DateTime Date
        {
            get => _date;
            set => SetProperty(ref _date, value);
        }

        /// <summary>
        /// Get-only lists that are filled in place, so bindings keep the same instances across
        /// loads.
        /// </summary>
        public ObservableCollection<Account> MainAccounts { get; } = new();
        public ObservableCollection<Account> ContraAccounts { get; } = new();
        public ObservableCollection<Customer> Customers { get; } = new();
        public ObservableCollection<Supplier> Suppliers { get; } = new();

        public Account? SelectedMainAccount
        {
            get => _selectedMainAccount;
            set => SetProperty(ref _selectedMainAccount, value);
        }

        public Account? SelectedContraAccount
        {
            get => _selectedContraAccount;
            set => SetProperty(ref _selectedContraAccount, value);
        }

        public Customer? SelectedCustomer
        {
            get => _selectedCustomer;
            set => SetProperty(ref _selectedCustomer, value);
        }

        public Supplier? SelectedSupplier
        {
            get => _selectedSupplier;
            set => SetProperty(ref _selectedSupplier, value);
        }

        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }

        public VoucherViewModel(IUnitOfWork unitOfWork, AccountingService accountingService, Welredex.WPF.Services.SystemSettings systemSettings)
        {
            _unitOfWork = unitOfWork;
            _accountingService = accountingService;
            _systemSettings = systemSettings;
            SaveCommand = new RelayCommand(async _ => await SaveVoucher(), _ => CanSave());
            CancelCommand = new RelayCommand(_ => { });
            _systemSettings.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(Welredex.WPF.Services.SystemSettings.CurrencySymbol)) OnPropertyChanged(nameof(CurrencySymbol)); };
            // Not awaited: the constructor returns before the data arrives, and load errors are
            // caught inside LoadInitialData.
            LoadInitialData();
        }

        private async Task LoadInitialData()
        {
            try
            {
                // The three queries run one after another and all finish before any bound list is
                // touched.
                var accounts = await _unitOfWork.Repository<Account>().GetAllAsync();
                var customers = await _unitOfWork.Repository<Customer>().GetAllAsync();
                var suppliers = await _unitOfWork.Repository<Supplier>().GetAllAsync();

                // Execute on UI Thread
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // Clearing first means a repeated load replaces the lists rather than
                    // appending duplicates.
                    MainAccounts.Clear();
                    ContraAccounts.Clear();
                    Customers.Clear();
                    Suppliers.Clear();

                    // Group accounts are skipped and the rest ordered by Code. Every remaining
                    // account goes into ContraAccounts, and asset accounts also go into
                    // MainAccounts, so an asset account can appear in both.
                    foreach (var account in accounts.Where(a => !a.IsGroup).OrderBy(a => a.Code))
                    {
                        if (account.Type == AccountType.Asset)
                        {
                            MainAccounts.Add(account);
                        }
                        ContraAccounts.Add(account);
                    }

                    foreach (var cust in customers.OrderBy(x => x.Name))
                        Customers.Add(cust);

                    foreach (var supp in suppliers.OrderBy(x => x.Name))
                        Suppliers.Add(supp);

                    // Defaults to the asset account whose Code is "1000" when present; otherwise
                    // it stays null and CanSave is false until one is picked.
                    SelectedMainAccount = MainAccounts.FirstOrDefault(a => a.Code == "1000");
                    // A tick is 100 ns, so dividing by 1,000,000 gives a number that changes every
                    // 0.1 second.
                    VoucherNumber = $"VCH-{DateTime.Now.Ticks / 1000000}";
                    // Raised so the amount box shows the initial 0.00.
                    OnPropertyChanged(nameof(AmountText));
                });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"خطأ في تحميل البيانات: {ex.Message}", "خطأ");
            }
        }

        private bool CanSave()
        {
            // All three conditions must hold: for example an amount of 250 with no contra account
            // selected, or an amount of 0 with both accounts selected, both give false.
            return _amount > 0 && SelectedMainAccount != null && SelectedContraAccount != null;
        }

        private async Task SaveVoucher()
        {
            try
            {
                // Customer and supplier are optional and saved as null ids when not selected. The
                // ! on the accounts depends on CanSave having allowed the command.
                var voucher = new Voucher
                {
                    Type = SelectedType,
                    Amount = _amount,
                    Description = Description,
                    VoucherNumber = VoucherNumber,
                    Date = Date,
                    MainAccountId = SelectedMainAccount!.Id,
                    ContraAccountId = SelectedContraAccount!.Id,
                    CustomerId = SelectedCustomer?.Id,
                    SupplierId = SelectedSupplier?.Id,
                    UserId = Guid.Empty 
                };

                // Posting is done by the service; if it throws, the message below is shown and the
                // form keeps its values for another try.
                await _accountingService.ProcessVoucherAsync(voucher);
                System.Windows.MessageBox.Show("تم حفظ السند وترحيله بنجاح", "نجاح");
                
                // _amount is reset directly rather than through AmountText, so its notification is
                // raised by hand. Type, date and the selected accounts carry over to the next
                // voucher.
                _amount = 0;
                OnPropertyChanged(nameof(AmountText));
                Description = string.Empty;
                VoucherNumber = $"VCH-{DateTime.Now.Ticks / 1000000}";
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("خطأ: " + ex.Message, "خطأ");
            }
        }
    }
}
