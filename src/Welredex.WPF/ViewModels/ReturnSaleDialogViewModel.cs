/*
 * Drives the return dialog for one sale. Each sold line becomes a ReturnItemViewModel whose
 * ReturnQuantity is held within what is still returnable, and each line's SubTotal change is
 * passed on so the dialog's TotalRefund stays current. When the user confirms, ProcessReturn packs
 * the lines with a positive quantity into a SaleReturn and passes it to
 * SaleService.ReturnSaleAsync. On success it closes the window with DialogResult true; a failure
 * is shown in a message box and the dialog stays open.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Welredex.Domain.Entities;
using Welredex.Application.Services;
using Welredex.Domain.Interfaces;

namespace Welredex.WPF.ViewModels;

public class ReturnItemViewModel : ViewModelBase
{
    public SaleItem OriginalItem { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public decimal OriginalQuantity { get; set; }
    public decimal AlreadyReturnedQuantity { get; set; }
    /// <summary>
    /// Quantity still open for return; e.g. 5 sold with 2 already returned leaves 3.
    /// </summary>
    public decimal MaxReturnable => OriginalQuantity - AlreadyReturnedQuantity;
    
    private decimal _returnQuantity;
    public decimal ReturnQuantity 
    { 
        get => _returnQuantity;
        set 
        { 
            // The cap is applied first and the floor last, so an input of 7 with MaxReturnable 3
            // becomes 3, and a negative MaxReturnable still ends at 0.
            if (value > MaxReturnable) value = MaxReturnable;
            if (value < 0) value = 0;
            // SubTotal is derived, so its change is announced only when the stored quantity
            // actually changed.
            if (SetProperty(ref _returnQuantity, value))
            {
                OnPropertyChanged(nameof(SubTotal));
            }
        }
    }
    
    public decimal UnitPrice { get; set; }
    public decimal SubTotal => ReturnQuantity * UnitPrice;
    
    public ReturnItemViewModel(SaleItem item)
    {
        OriginalItem = item;
        // Falls back to a fixed label when the sale line has no Product loaded.
        ProductName = item.Product?.NameAr ?? "منتج غير معروف";
        OriginalQuantity = item.Quantity;
        AlreadyReturnedQuantity = item.ReturnedQuantity;
        UnitPrice = item.UnitPrice;
        ReturnQuantity = 0;
    }
}

public class ReturnSaleDialogViewModel : ViewModelBase
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly SaleService _saleService;
    private readonly IdentityService _identityService;
    private readonly Sale _sale;

    public ObservableCollection<ReturnItemViewModel> Items { get; }
    
    public string InvoiceNumber => _sale.InvoiceNumber;
    public decimal TotalRefund => Items.Sum(i => i.SubTotal);

    public ICommand ProcessReturnCommand { get; }
    public ICommand CloseCommand { get; }

    public ReturnSaleDialogViewModel(IUnitOfWork unitOfWork, SaleService saleService, IdentityService identityService, Sale sale)
    {
        _unitOfWork = unitOfWork;
        _saleService = saleService;
        _identityService = identityService;
        _sale = sale;
        
        Items = new ObservableCollection<ReturnItemViewModel>(
            _sale.Items.Select(i => new ReturnItemViewModel(i))
        );
        
        // Subscribe to changes to update TotalRefund
        foreach (var item in Items)
        {
            // TotalRefund is computed on demand, so each line's SubTotal change is passed on as a
            // TotalRefund change to refresh the bound total.
            item.PropertyChanged += (s, e) => { if(e.PropertyName == nameof(item.SubTotal)) OnPropertyChanged(nameof(TotalRefund)); };
        }

        // The command parameter is expected to be the dialog window, which is used to set
        // DialogResult and close the dialog after success.
        ProcessReturnCommand = new RelayCommand(async o => await ProcessReturn(o as Window), _ => true);
        CloseCommand = new RelayCommand(o => (o as Window)?.Close());
    }

    private async Task ProcessReturn(Window? window)
    {
        // A zero total means no line has a positive quantity, or every chosen line is priced at
        // zero, so nothing is sent.
        if (TotalRefund <= 0)
        {
            MessageBox.Show("يرجى اختيار أصناف لإرجاعها أولاً");
            return;
        }

        var result = MessageBox.Show($"هل أنت متأكد من إتمام عملية الإرجاع بمبلغ إجمالي {TotalRefund:N2} {_sale.CurrencySymbol}؟", 
            "تأكيد الإرجاع", MessageBoxButton.YesNo);

        if (result == MessageBoxResult.Yes)
        {
            try
            {
                // ReturnNumber uses local time to the second, while ReturnDate is stored in UTC,
                // and UserId becomes Guid.Empty when nobody is signed in. Only lines with a
                // positive ReturnQuantity become SaleReturnItems, and each keeps the original
                // line's cost price.
                var saleReturn = new SaleReturn
                {
                    SaleId = _sale.Id,
                    ReturnNumber = $"RET-{DateTime.Now:yyyyMMdd-HHmmss}",
                    ReturnDate = DateTime.UtcNow,
                    TotalAmount = TotalRefund,
                    UserId = _identityService.CurrentUser?.Id ?? Guid.Empty,
                    Items = Items.Where(i => i.ReturnQuantity > 0).Select(i => new SaleReturnItem
                    {
                        SaleItemId = i.OriginalItem.Id,
                        ProductId = i.OriginalItem.ProductId,
                        Quantity = i.ReturnQuantity,
                        UnitPrice = i.UnitPrice,
                        CostPrice = i.OriginalItem.CostPrice
                    }).ToList()
                };

                await _saleService.ReturnSaleAsync(saleReturn);
                MessageBox.Show("تمت عملية الإرجاع بنجاح", "نجاح");
                if (window != null)
                {
                    window.DialogResult = true;
                    window.Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"خطأ أثناء الإرجاع: {ex.Message}", "خطأ");
            }
        }
    }
}
