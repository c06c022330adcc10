/*
 * Backs a WPF purchases screen by loading every purchase with its supplier, items and item
 * products through the unit of work. It filters them in memory by the search text and exposes them
 * newest first as a fresh collection. Construction, each change of SearchText and each confirmed
 * add dialog trigger a reload. Currency symbol changes on the shared settings object are passed on
 * as CurrencySymbol change notifications.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;
using Welredex.Application.Services;
using Welredex.WPF.Services;

namespace Welredex.WPF.ViewModels
{
    public class PurchasesViewModel : ViewModelBase
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly PurchaseService _purchaseService;
        private readonly SettingsService _settingsService;
        private readonly SystemSettings _systemSettings;

        private ObservableCollection<Purchase> _purchases = new();
        private string _searchText = string.Empty;

        public ObservableCollection<Purchase> Purchases
        {
            get => _purchases;
            set => SetProperty(ref _purchases, value);
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                // SetProperty returns true only when the value actually differs, so assigning the
                // same text again does not reload.
                if (SetProperty(ref _searchText, value))
                {
                    LoadPurchasesAsync();
                }
            }
        }
        /// <summary>
        /// Reads through to the shared settings object, and the constructor's handler raises its
        /// change notification.
        /// </summary>
        public string CurrencySymbol => _systemSettings.CurrencySymbol;

        public ICommand AddPurchaseCommand { get; }
        public ICommand ViewDetailsCommand { get; }

        public PurchasesViewModel(IUnitOfWork unitOfWork, PurchaseService purchaseService, SettingsService settingsService, SystemSettings systemSettings)
        {
            _unitOfWork = unitOfWork;
            _purchaseService = purchaseService;
            _settingsService = settingsService;
            _systemSettings = systemSettings;

            // Listen for currency changes to update UI
            _systemSettings.PropertyChanged += (s, e) => 
            {
                if (e.PropertyName == nameof(SystemSettings.CurrencySymbol))
                {
                    OnPropertyChanged(nameof(CurrencySymbol));
                }
            };

            AddPurchaseCommand = new RelayCommand(async _ => await AddPurchase());
            // The `as` cast yields null for any parameter that is not a Purchase, and ViewDetails
            // then returns without opening a dialog.
            ViewDetailsCommand = new RelayCommand(p => ViewDetails(p as Purchase));

            // Initialize The Data
            LoadPurchasesAsync();
        }

        private void ViewDetails(Purchase? purchase)
        {
            if (purchase == null) return;

            var dialog = new Views.PurchaseDetailsDialog(purchase);
            dialog.ShowDialog();
        }

        public async Task LoadPurchasesAsync()
        {
            try
            {
                // The always-true predicate loads every purchase, and the named include paths
                // populate Supplier and Items.Product for the search filter and the details
                // dialog.
                var list = await _unitOfWork.Repository<Purchase>().FindWithIncludesAsync(p => true, new[] { "Supplier", "Items", "Items.Product" });
                
                if (!string.IsNullOrWhiteSpace(SearchText))
                {
                    // A search for "inv" matches reference "INV-12" or a supplier named "Invicta",
                    // ignoring case; a purchase without a supplier can match only by reference.
                    list = list.Where(p => p.ReferenceNumber.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                                          (p.Supplier != null && p.Supplier.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase)));
                }

                // Assigning a new collection raises the Purchases change, so bindings switch to
                // the new list instead of receiving per-item events.
                Purchases = new ObservableCollection<Purchase>(list.OrderByDescending(p => p.PurchaseDate));
            }
            catch (Exception ex)
            {
                // On failure the previous list stays in place.
                MessageBox.Show($"خطأ في تحميل المشتريات: {ex.Message}", "خطأ");
            }
        }

        private async Task AddPurchase()
        {
            try
            {
                // A new dialog view model is resolved from the application container each time the
                // dialog opens.
                var viewModel = App.ServiceProvider.GetRequiredService<PurchaseDialogViewModel>();
                var dialog = new Views.PurchaseDialog(viewModel);
                
                // Only a true dialog result triggers a reload, so cancelling or closing leaves the
                // list as it was.
                if (dialog.ShowDialog() == true)
                {
                    await LoadPurchasesAsync();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"خطأ في فتح نافذة المشتريات: {ex.Message}", "خطأ");
            }
        }
    }
}
