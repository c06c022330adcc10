/*
 * Loads all sales with their items and products, plus all customers, and turns each sale into a
 * list row. The full set of rows is cached in _allInvoices, while Invoices holds only the rows
 * that match the search text and date range. Changing SearchText, StartDate or EndDate reruns the
 * filter on the cache without reloading. The commands act on SelectedInvoice, which ViewInvoice
 * sets while opening the side drawer. Voiding and returning reload the whole list afterwards,
 * export writes the filtered rows, and printing uses the stored sale object.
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
using Welredex.WPF.Views;
using Serilog;

namespace Welredex.WPF.ViewModels
{
    public class InvoicesViewModel : ViewModelBase
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly SettingsService _settingsService;
        private readonly SystemSettings _systemSettings;
        private readonly InventoryService _inventoryService;
        private readonly AuditService _auditService;
        private readonly IdentityService _identityService;
        private readonly Welredex.Application.Interfaces.IExportService _exportService;
        private readonly PrintService _printService;
        private readonly SaleService _saleService;

        /// <summary>
        /// Each filter pass replaces this collection with a new one instead of editing it in place,
        /// so the setter's change notification is what refreshes the bound list.
        /// </summary>
        private ObservableCollection<InvoiceItemViewModel> _invoices = new ObservableCollection<InvoiceItemViewModel>();
        public ObservableCollection<InvoiceItemViewModel> Invoices
        {
            get => _invoices;
            set => SetProperty(ref _invoices, value);
        }

        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            set { if (SetProperty(ref _searchText, value)) FilterInvoices(); }
        }

        private DateTime? _startDate;
        public DateTime? StartDate
        {
            get => _startDate;
            set { if (SetProperty(ref _startDate, value)) FilterInvoices(); }
        }

        private DateTime? _endDate;
        public DateTime? EndDate
        {
            get => _endDate;
            set { if (SetProperty(ref _endDate, value)) FilterInvoices(); }
        }

        public string CurrencySymbol => _systemSettings.CurrencySymbol;

        /// <summary>
        /// This is the unfiltered cache of rows, newest first, and each LoadInvoicesAsync rebuilds
        /// it. Filtering only reads it, so the search and date filters show nothing until a load
        /// has finished.
        /// </summary>
        private List<InvoiceItemViewModel> _allInvoices = new List<InvoiceItemViewModel>();

        /// <summary>
        /// The void, print and return commands act on this row, and each returns early when it is
        /// null. After a reload replaces _allInvoices, it still points at the old row object until
        /// another row is viewed.
        /// </summary>
        private InvoiceItemViewModel? _selectedInvoice;
        public InvoiceItemViewModel? SelectedInvoice
        {
            get => _selectedInvoice;
            set => SetProperty(ref _selectedInvoice, value);
        }

        private bool _isSidebarOpen;
        public bool IsSidebarOpen
        {
            get => _isSidebarOpen;
            set => SetProperty(ref _isSidebarOpen, value);
        }

        public ICommand ViewInvoiceCommand { get; }
        public ICommand CloseDrawerCommand { get; }
        public ICommand VoidSaleCommand { get; }
        public ICommand ExportInvoicesCommand { get; }
        public ICommand PrintInvoiceCommand { get; }
        public ICommand ReturnSaleCommand { get; }

        public InvoicesViewModel(IUnitOfWork unitOfWork, SettingsService settingsService, SystemSettings systemSettings, 
            InventoryService inventoryService, AuditService auditService, IdentityService identityService, 
            Welredex.Application.Interfaces.IExportService exportService, PrintService printService, SaleService saleService)
        {
            _unitOfWork = unitOfWork;
            _settingsService = settingsService;
            _systemSettings = systemSettings;
            _inventoryService = inventoryService;
            _auditService = auditService;
            _identityService = identityService;
            _exportService = exportService;
            _printService = printService;
            _saleService = saleService;

            // Subscribe to currency changes
            _systemSettings.PropertyChanged += (s, e) =>
            {
                // Only a currency symbol change is relayed, because CurrencySymbol is the one
                // setting this view model exposes for binding.
                if (e.PropertyName == nameof(SystemSettings.CurrencySymbol))
                {
                    OnPropertyChanged(nameof(CurrencySymbol));
                }
            };

            ViewInvoiceCommand = new RelayCommand(obj => ViewInvoice(obj as InvoiceItemViewModel));
            CloseDrawerCommand = new RelayCommand(_ => IsSidebarOpen = false);
            VoidSaleCommand = new RelayCommand(async o => await VoidSale());
            ExportInvoicesCommand = new RelayCommand(async _ => await ExportInvoices());
            PrintInvoiceCommand = new RelayCommand(async _ => await PrintInvoice());
            ReturnSaleCommand = new RelayCommand(_ => OpenReturnDialog());
            
            // The load is not awaited, so the constructor returns before any data arrives. Errors
            // are caught and shown inside LoadInvoicesAsync itself.
            _ = LoadInvoicesAsync();
        }

        public async Task LoadInvoicesAsync()
        {
            try
            {
                // Items with their Product are loaded eagerly because the stored sale is later
                // passed to printing together with its Items collection.
                var sales = await _unitOfWork.Repository<Sale>().GetWithIncludesAsync(new[] { "Items.Product" });
                var customers = await _unitOfWork.Repository<Customer>().GetAllAsync();
                // Names are looked up by Id from one customer query instead of one query per sale.
                // ToDictionary throws if two customers share an Id.
                var customersDict = customers.ToDictionary(c => c.Id, c => c.Name);

                // Sales are sorted newest first once here, and filtering keeps that order because
                // Where preserves sequence. A sale without a CustomerId, or whose customer is
                // missing from the dictionary, gets the fixed fallback name.
                _allInvoices = sales.OrderByDescending(i => i.SaleDate).Select(s => new InvoiceItemViewModel
                {
                    Id = s.Id,
                    InvoiceNumber = s.InvoiceNumber,
                    SaleDate = s.SaleDate,
                    CustomerName = s.CustomerId.HasValue && customersDict.ContainsKey(s.CustomerId.Value) 
                                  ? customersDict[s.CustomerId.Value] 
                                  : "عميل نقدي",
                    FinalAmount = s.FinalAmount,
                    RawSale = s
                }).ToList();

                // Dispatcher.Invoke runs the filter on the UI thread, whichever thread the awaits
                // resumed on.
                System.Windows.Application.Current.Dispatcher.Invoke(() => 
                {
                    FilterInvoices();
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error loading invoices");
                // The error box is also shown through the dispatcher, so a failed load reports on
                // the UI thread as well.
                System.Windows.Application.Current.Dispatcher.Invoke(() => 
                    System.Windows.MessageBox.Show($"خطأ في تحميل الفواتير: {ex.Message}", "خطأ"));
            }
        }

        private void FilterInvoices()
        {
            // Each active condition narrows the previous sequence, so the conditions combine as
            // AND. Blank search text or an unset date leaves that condition out.
            var filtered = _allInvoices.AsEnumerable();

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // The match is case-insensitive on either the invoice number or the customer name,
                // so typing part of a customer's name lists every invoice of that customer.
                filtered = filtered.Where(i => 
                    i.InvoiceNumber.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                    i.CustomerName.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
            }

            // Only calendar dates are compared, so both bounds are inclusive whole days. For
            // example, with StartDate and EndDate on the same day, sales at 00:05 and at 23:59 of
            // that day both stay.
            if (StartDate.HasValue)
                filtered = filtered.Where(i => i.SaleDate.Date >= StartDate.Value.Date);

            if (EndDate.HasValue)
                filtered = filtered.Where(i => i.SaleDate.Date <= EndDate.Value.Date);

            // The query is deferred until ToList here, so it reads SearchText and the dates as
            // they are at this moment.
            System.Windows.Application.Current.Dispatcher.Invoke(() => 
            {
                Invoices = new ObservableCollection<InvoiceItemViewModel>(filtered.ToList());
            });
        }

        /// <summary>
        /// The command passes its parameter through an as cast, so a null or non-row parameter ends
        /// here without changing the selection.
        /// </summary>
        private void ViewInvoice(InvoiceItemViewModel? item)
        {
            if (item == null) return;
            SelectedInvoice = item;
            IsSidebarOpen = true;
        }

        /// <summary>
        /// Only the immediate inner exception's message is appended, on a new line; deeper inner
        /// exceptions are not included.
        /// </summary>
        private string GetErrorMessage(Exception ex)
        {
            var message = ex.Message;
            if (ex.InnerException != null) message += $"\nInner: {ex.InnerException.Message}";
            return message;
        }

        /// <summary>
        /// The method stops if nothing is selected or the cached sale is already marked voided.
        /// Otherwise it asks Yes/No, and any answer other than Yes leaves the sale untouched.
        /// </summary>
        private async Task VoidSale()
        {
            if (SelectedInvoice == null) return;
            if (SelectedInvoice.RawSale.IsVoided)
            {
                System.Windows.MessageBox.Show("هذه الفاتورة ملغاة بالفعل");
                return;
            }

            var result = System.Windows.MessageBox.Show(
                $"هل أنت متأكد من إلغاء الفاتورة #{SelectedInvoice.InvoiceNumber}؟ سيتم إرجاع المنتجات للمخزون.", 
                "تنبيه إيقاف", 
                System.Windows.MessageBoxButton.YesNo);
            
            if (result == System.Windows.MessageBoxResult.Yes)
            {
                try
                {
                    // When no user is signed in, Guid.Empty is passed as the acting user id.
                    await _saleService.VoidSaleAsync(
                        SelectedInvoice.Id, 
                        _identityService.CurrentUser?.Id ?? Guid.Empty, 
                        "إلغاء من قبل المستخدم"
                    );

                    // The audit entry is written only after the void call returns without
                    // throwing. It records the sale object as it was cached in the row.
                    await _auditService.LogActionAsync("VoidSale", "Sale", SelectedInvoice.Id.ToString(), null, SelectedInvoice.RawSale);
                    IsSidebarOpen = false;
                    // Reloading brings in the sale's new voided state. The success message appears
                    // only after the reload has finished.
                    await LoadInvoicesAsync();
                    System.Windows.MessageBox.Show("تم إلغاء الفاتورة وإرجاع الكميات للمخزون بنجاح", "نجاح");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error voiding sale");
                    System.Windows.MessageBox.Show($"خطأ أثناء إلغاء الفاتورة: {GetErrorMessage(ex)}", "خطأ");
                }
            }
        }

        private async Task ExportInvoices()
        {
            try
            {
                // This checks the filtered Invoices, not the full cache, so export is refused
                // whenever the current filters match nothing.
                if (!Invoices.Any())
                {
                    System.Windows.MessageBox.Show("لا توجد بيانات لتصديرها");
                    return;
                }

                // The proposed file name carries the local time to the second, so two exports
                // within the same second propose the same name.
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Excel Files (*.xlsx)|*.xlsx",
                    FileName = $"Invoices_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
                };

                // ShowDialog returns a nullable bool, and cancelling gives false or null, so
                // nothing is written.
                if (dialog.ShowDialog() == true)
                {
                    // Each row takes the visible columns plus a status text derived from
                    // RawSale.IsVoided. The query is enumerated only when the export service
                    // consumes it.
                    var data = Invoices.Select(i => new 
                    {
                        InvoiceNumber = i.InvoiceNumber,
                        DateTime = i.SaleDate.ToString("yyyy/MM/dd HH:mm"),
                        Customer = i.CustomerName,
                        Amount = i.FinalAmount,
                        Status = i.RawSale.IsVoided ? "ملغاة" : "مكتملة"
                    });

                    await _exportService.ExportToExcelAsync(data, dialog.FileName, "Invoices");
                    System.Windows.MessageBox.Show("تم تصدير الفواتير بنجاح", "نجاح");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error exporting invoices");
                System.Windows.MessageBox.Show($"خطأ أثناء التصدير: {ex.Message}", "خطأ");
            }
        }

        private async Task PrintInvoice()
        {
            if (SelectedInvoice == null) return;
            // The receipt is built from the stored sale, its eagerly loaded items and the
            // displayed customer name, not from a fresh query.
            await _printService.PrintReceiptAsync(SelectedInvoice.RawSale, SelectedInvoice.RawSale.Items, SelectedInvoice.CustomerName);
        }

        /// <summary>
        /// Voided sales are rejected before the dialog opens. The dialog's view model receives the
        /// shared unit of work and the selected sale object.
        /// </summary>
        private void OpenReturnDialog()
        {
            if (SelectedInvoice == null) return;
            if (SelectedInvoice.RawSale.IsVoided)
            {
                System.Windows.MessageBox.Show("لا يمكن إرجاع فاتورة ملغاة");
                return;
            }

            var vm = new ReturnSaleDialogViewModel(_unitOfWork, _saleService, _identityService, SelectedInvoice.RawSale);
            var window = new Welredex.WPF.Views.ReturnSaleDialog { DataContext = vm };
            if (window.ShowDialog() == true)
            {
                // The reload is not awaited, so the drawer closes at once while the data loads in
                // the background; this happens only when the dialog ends with true.
                _ = LoadInvoicesAsync();
                IsSidebarOpen = false;
            }
        }
    }
}
