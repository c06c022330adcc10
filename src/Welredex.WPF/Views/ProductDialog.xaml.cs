/*
 * Backs a product edit window that binds to itself and edits a Product in place, filling category
 * and base-product lists in the background after construction. Changes to type, unit or components
 * feed back into computed visibility flags and, for kits, the cost price. Scanner input from
 * outside text boxes becomes the product's barcode. On save, the name and barcode uniqueness are
 * checked, the earliest expiry batch is created or updated, the component list is copied onto the
 * product, and DialogResult is set so the caller can persist the edited Product.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.ComponentModel;
using System;
using Welredex.Domain.Entities;
using Welredex.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;
using Welredex.Domain.Interfaces;
using Welredex.WPF.ViewModels;
using System.Windows.Input;
using System.Threading.Tasks;
using Welredex.WPF.Services;

namespace Welredex.WPF.Views
{
    public partial class ProductDialog : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Expiry date shown for the product, seeded from its earliest batch and written back to
        /// that batch on save.
        /// </summary>
        private DateTime? _initialExpiryDate;
        public DateTime? InitialExpiryDate
        {
            get => _initialExpiryDate;
            set { _initialExpiryDate = value; OnPropertyChanged(nameof(InitialExpiryDate)); }
        }
        
        /// <summary>
        /// Compares against the exact carton unit string, so any other spelling leaves the carton
        /// settings hidden.
        /// </summary>
        public bool IsCartonSelected => Product.UnitOfMeasure == "كرتونة";
        public Visibility CartonSettingsVisibility => IsCartonSelected ? Visibility.Visible : Visibility.Collapsed;

        public ObservableCollection<Category> Categories { get; } = new();

        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public Guid Id { get; set; }
        public Product Product { get; private set; }

        private readonly IUnitOfWork _unitOfWork;
        private readonly IBarcodeScanner _barcodeScanner;
        private readonly Welredex.WPF.Services.SystemSettings _systemSettings;
        
        /// <summary>
        /// Kit, Bundle and Composite all show the components editor, but only Kit gets its cost
        /// recomputed from components.
        /// </summary>
        public bool IsBundleOrKit => Product.Type == ProductType.Bundle || Product.Type == ProductType.Kit || Product.Type == ProductType.Composite;
        public bool IsService => Product.Type == ProductType.Service;
        public Visibility ComponentsVisibility => IsBundleOrKit ? Visibility.Visible : Visibility.Collapsed;
        public ObservableCollection<ProductComponent> Components { get; } = new();
        public ObservableCollection<Product> BaseProducts { get; } = new();
        public System.Windows.Input.ICommand AddComponentCommand { get; }
        /// <summary>
        /// A new command is built on each read; the parameter must be a ProductComponent, and
        /// anything else does nothing.
        /// </summary>
        public System.Windows.Input.ICommand RemoveComponentCommand => new RelayCommand(o => 
        {
            if (o is ProductComponent comp)
            {
                Components.Remove(comp);
                RecalculateKitCost();
            }
        });

        private Guid? _selectedComponentProductId;
        public Guid? SelectedComponentProductId
        {
            get => _selectedComponentProductId;
            set { _selectedComponentProductId = value; OnPropertyChanged(nameof(SelectedComponentProductId)); }
        }

        private string _currencySymbol = "₪";
        public string CurrencySymbol
        {
            get => _currencySymbol;
            private set { _currencySymbol = value; OnPropertyChanged(nameof(CurrencySymbol)); }
        }

        public ProductDialog(Product? product = null, IUnitOfWork? unitOfWork = null, IBarcodeScanner? barcodeScanner = null)
        {
            // A new product starts with PiecesPerUnit 1, and Product is assigned before
            // InitializeComponent so handlers raised while the XAML loads find it non-null.
            Product = product ?? new Product { PiecesPerUnit = 1 };
            InitializeComponent();

            // Injected services win; otherwise each is resolved from the application container,
            // which throws if it is not registered.
            _unitOfWork = unitOfWork ?? App.ServiceProvider.GetRequiredService<IUnitOfWork>();
            _barcodeScanner = barcodeScanner ?? App.ServiceProvider.GetRequiredService<IBarcodeScanner>();
            _systemSettings = App.ServiceProvider.GetRequiredService<Welredex.WPF.Services.SystemSettings>();
            
            // Auto-free product if service
            PropertyChangedEventHandler productChanged = (s, e) => 
            {
                // Only a Type change matters: Service forces the price to 0, and the type-derived
                // flags are re-raised so bound visibility refreshes.
                if (e.PropertyName == nameof(Product.Type))
                {
                    if (Product.Type == ProductType.Service) Product.Price = 0;
                    OnPropertyChanged(nameof(IsBundleOrKit));
                    OnPropertyChanged(nameof(IsService));
                    OnPropertyChanged(nameof(ComponentsVisibility));
                }
            };
            Product.PropertyChanged += productChanged;
            // Both Closed handlers detach from the product and scanner, so their later events no
            // longer reach a closed dialog.
            this.Closed += (s, e) => Product.PropertyChanged -= productChanged;

            _barcodeScanner.BarcodeScanned += HandleBarcodeScanned;
            
            this.PreviewKeyDown += (s, e) =>
            {
                // Keys typed into any text box are not fed to the scanner, so ordinary typing is
                // not read as a scan.
                if (Keyboard.FocusedElement is System.Windows.Controls.TextBox) return;
                _barcodeScanner.HandleKeyDown(e.Key.ToString());
            };

            this.Closed += (s, e) => _barcodeScanner.BarcodeScanned -= HandleBarcodeScanned;

            // Batches are read only when expiry tracking is on; with several batches the earliest
            // ExpiryDate is shown.
            if (Product.HasExpiryDate && Product.Batches.Any())
            {
                InitialExpiryDate = Product.Batches.OrderBy(b => b.ExpiryDate).FirstOrDefault()?.ExpiryDate;
            }

            // Set data context for bindings
            this.DataContext = this;
            // Started without awaiting, so the lists fill after the window opens and load errors
            // surface through LoadInitialDataAsync's message box.
            _ = LoadInitialDataAsync();
            AddComponentCommand = new RelayCommand(_ => AddComponent());

            // Uses the original argument, so a new dialog starts with no components.
            if (product != null && product.Components != null)
            {
                foreach (var c in product.Components)
                {
                    Components.Add(c);
                }
            }
        }
        
        private void AddComponent()
        {
            if (SelectedComponentProductId == null) return;
            
            var selectedProd = BaseProducts.FirstOrDefault(x => x.Id == SelectedComponentProductId);
            if (selectedProd == null) return;

            // A product already listed as a component is ignored rather than added a second time.
            if (Components.Any(c => c.ComponentProductId == selectedProd.Id)) return; // Prevent duplicates

            Components.Add(new ProductComponent 
            { 
                MainProductId = Product.Id, 
                ComponentProductId = selectedProd.Id, 
                ComponentProduct = selectedProd,
                Quantity = 1 
            });
            
            RecalculateKitCost();
        }
        
        /// <summary>
        /// Sums cost times quantity over components whose ComponentProduct is loaded; for example
        /// costs 5×2 and 3×1 give 13. Other types keep their typed CostPrice.
        /// </summary>
        private void RecalculateKitCost()
        {
            if (Product.Type == ProductType.Kit)
            {
                decimal total = 0;
                foreach (var c in Components)
                {
                    if (c.ComponentProduct != null)
                        total += c.ComponentProduct.CostPrice * c.Quantity;
                }
                Product.CostPrice = total;
            }
        }

        public void UnitOfMeasure_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(IsCartonSelected));
            OnPropertyChanged(nameof(CartonSettingsVisibility));
            
            // Auto-set type based on measurement
            if (Product.Type == ProductType.Standard || Product.Type == ProductType.Weighted)
            {
                // Either of these two unit names makes the product Weighted; every other unit
                // makes it Standard.
                if (Product.UnitOfMeasure == "كيلو" || Product.UnitOfMeasure == "لتر")
                {
                    Product.Type = ProductType.Weighted;
                }
                else
                {
                    Product.Type = ProductType.Standard;
                }
            }
            
            OnPropertyChanged(nameof(IsBundleOrKit));
            OnPropertyChanged(nameof(IsService));
            OnPropertyChanged(nameof(ComponentsVisibility));
        }

        private void HandleBarcodeScanned(string barcode)
        {
            // Runs the update on the dialog's thread whatever thread raises the scanner event, so
            // the bound barcode field refreshes.
            Dispatcher.Invoke(() =>
            {
                if (Product != null)
                {
                    Product.Barcode = barcode;
                }
            });
        }

        private async Task LoadInitialDataAsync()
        {
            try
            {
                // Steps run in order, so a failure in an earlier one skips the later loads.
                var settings = App.ServiceProvider.GetRequiredService<Welredex.Application.Services.SettingsService>();
                CurrencySymbol = await settings.GetSettingAsync("CurrencySymbol", "₪");
                await LoadCategoriesAsync();
                await LoadBaseProductsAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ في تحميل بيانات المنتج: " + ex.Message, "خطأ");
            }
        }

        private async Task LoadBaseProductsAsync()
        {
            // Only products without a BaseProductId are offered, and the edited product is
            // excluded so it cannot become its own component.
            var items = await _unitOfWork.Repository<Product>().FindAsync(p => !p.BaseProductId.HasValue && p.Id != Product.Id);
            foreach (var item in items.OrderBy(x => x.NameAr)) BaseProducts.Add(item);
        }

        private async Task LoadCategoriesAsync()
        {
            var items = await _unitOfWork.Repository<Category>().GetAllAsync();
            foreach (var item in items.OrderBy(x => x.NameAr)) Categories.Add(item);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(Product.NameAr))
            {
                MessageBox.Show("يرجى إدخال اسم المنتج");
                return;
            }

            // Check uniqueness of Barcode
            if (!string.IsNullOrWhiteSpace(Product.Barcode))
            {
                // A product whose Id is Guid.Empty is treated as new, so any product with this
                // barcode counts as a clash; otherwise only other products do.
                bool isNew = Product.Id == Guid.Empty;
                var duplicateBarcodeTask = _unitOfWork.Repository<Product>().FindAsync(p => 
                    p.Barcode == Product.Barcode && (isNew || p.Id != Product.Id));
                
                // Wait for the check to complete
                duplicateBarcodeTask.Wait();
                if (duplicateBarcodeTask.Result.Any())
                {
                    MessageBox.Show("عذراً، هذا الباركود مخصص لمنتج آخر بالفعل!", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // Create or update a batch if needed
            if (Product.HasExpiryDate)
            {
                if (InitialExpiryDate.HasValue)
                {
                    // Only the earliest-expiring batch is touched; when none exists a batch
                    // holding the whole stock quantity is created with today's date in its number.
                    var batch = Product.Batches.OrderBy(b => b.ExpiryDate).FirstOrDefault();
                    if (batch == null)
                    {
                        batch = new ProductBatch
                        {
                            ProductId = Product.Id,
                            BatchNumber = "AUTO-" + DateTime.Now.ToString("yyyyMMdd"),
                            Quantity = Product.StockQuantity,
                            ExpiryDate = InitialExpiryDate.Value,
                            ReceivedDate = DateTime.UtcNow
                        };
                        Product.Batches.Add(batch);
                    }
                    else
                    {
                        batch.ExpiryDate = InitialExpiryDate.Value;
                    }
                }
            }

            // Sync components
            Product.Components = Components.ToList();

            // Setting DialogResult closes a dialog opened with ShowDialog and reports success to
            // the caller.
            DialogResult = true;
        }
    }
}
