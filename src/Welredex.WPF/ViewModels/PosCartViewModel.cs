/*
 * Holds one POS cart with its lines, customer, paid amount and extra discount, and derives every
 * money total from these in CalculateTotals. Setting the customer, the paid amount or the discount
 * recalculates at once. Adding or changing CartItems does not recalculate by itself, so code that
 * edits the items has to call CalculateTotals afterwards. All derived totals have private setters
 * and raise their change notifications together at the end of the calculation.
 */
using System.Collections.ObjectModel;
using Welredex.Domain.Entities;

namespace Welredex.WPF.ViewModels;

/// <summary>
/// One open cart of the POS, with its totals computed as PosViewModel.ProcessSaleAsync computes the sale it saves.
/// </summary>
public class PosCartViewModel : ViewModelBase
{
    private string _cartName = string.Empty;
    private bool _isSelected;
    private Customer? _selectedCustomer;
    private decimal _paidAmount;
    private decimal _additionalDiscount;

    public string CartName { get => _cartName; set => SetProperty(ref _cartName, value); }
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    public ObservableCollection<CartItemViewModel> CartItems { get; } = new();

    public Customer? SelectedCustomer
    {
        get => _selectedCustomer;
        set { if (SetProperty(ref _selectedCustomer, value)) CalculateTotals(); }
    }

    public decimal PaidAmount
    {
        get => _paidAmount;
        set { if (SetProperty(ref _paidAmount, value)) CalculateTotals(); }
    }

    /// <summary>Additional discount, as a percentage of the subtotal.</summary>
    public decimal AdditionalDiscount
    {
        get => _additionalDiscount;
        set { if (SetProperty(ref _additionalDiscount, value)) CalculateTotals(); }
    }

    public decimal Total { get; private set; }
    public decimal CustomerDiscount { get; private set; }
    public decimal AdditionalDiscountAmount { get; private set; }
    public decimal CartTaxTotal { get; private set; }
    public decimal FinalTotal { get; private set; }
    public decimal ChangeAmount { get; private set; }
    public decimal DebtAmount { get; private set; }
    public decimal TotalItemsCount { get; private set; }

    public void CalculateTotals()
    {
        Total = CartItems.Sum(x => x.SubTotalBeforeTax);
        // Both discounts are percentages of the pre-tax subtotal, each rounded to cents and then
        // added, not compounded: a Total of 200 with a 10% customer discount and a 5% extra
        // discount gives 20 + 10 = 30.
        CustomerDiscount = Math.Round(Total * (SelectedCustomer?.DiscountPercentage ?? 0) / 100m, 2);
        AdditionalDiscountAmount = Math.Round(Total * AdditionalDiscount / 100m, 2);
        var totalDiscount = CustomerDiscount + AdditionalDiscountAmount;

        CartTaxTotal = 0;
        foreach (var item in CartItems)
        {
            // The combined discount is spread over the items by their share of the subtotal, and
            // tax is charged on each item's net after its share. Example: items of 150 at 16% and
            // 50 at 0% with a discount of 30 get shares of 22.50 and 7.50, so the tax is
            // round(127.50 × 0.16) = 20.40 and FinalTotal is 190.40.
            var ratio = Total > 0 ? item.SubTotalBeforeTax / Total : 0;
            var itemNetTotal = item.SubTotalBeforeTax - Math.Round(totalDiscount * ratio, 2);
            // A net below zero, which happens when the discounts pass 100%, is set to zero so that
            // it cannot produce negative tax.
            if (item.SubTotalBeforeTax > 0 && itemNetTotal < 0) itemNetTotal = 0;
            CartTaxTotal += Math.Round(itemNetTotal * (item.TaxPercentage / 100m), 2);
        }

        FinalTotal = Math.Round(Total - totalDiscount + CartTaxTotal, 2);
        // Discounts above the subtotal cannot push the final total of a non-empty cart below zero.
        if (Total > 0 && FinalTotal < 0) FinalTotal = 0;

        // Without a customer and with nothing entered, the sale is taken as paid in full.
        var paid = SelectedCustomer == null && PaidAmount <= 0 ? FinalTotal : PaidAmount;
        // Change and debt are never both positive: paying 200 on 190.40 gives 9.60 in change, and
        // paying 150 gives a debt of 40.40.
        ChangeAmount = paid > FinalTotal ? paid - FinalTotal : 0;
        DebtAmount = FinalTotal > paid ? FinalTotal - paid : 0;
        TotalItemsCount = CartItems.Sum(x => x.Quantity);

        foreach (var name in new[] { nameof(Total), nameof(CustomerDiscount), nameof(AdditionalDiscountAmount), nameof(CartTaxTotal),
                     nameof(FinalTotal), nameof(ChangeAmount), nameof(DebtAmount), nameof(TotalItemsCount) })
            OnPropertyChanged(name);
    }
}
