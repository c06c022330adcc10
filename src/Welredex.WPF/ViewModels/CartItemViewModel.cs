/*
 * Holds one cart line: product details are copied in through plain setters, and the discounted
 * price, pre-tax subtotal, tax and total are derived from them. Only Quantity raises change
 * notifications, so the three amounts that depend on it refresh when it changes.
 */
namespace Welredex.WPF.ViewModels;

public class CartItemViewModel : ViewModelBase
{
    public Guid ProductId { get; set; }
    public string Barcode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public decimal CostPrice { get; set; }
    public decimal DiscountPercentage { get; set; }
    public decimal TaxPercentage { get; set; }
    public string UnitOfMeasure { get; set; } = string.Empty;
    public bool IsWeightProduct { get; set; }
    
    private decimal _quantity;
    public decimal Quantity 
    { 
        get => _quantity; 
        set 
        { 
            if (SetProperty(ref _quantity, value))
            {
                OnPropertyChanged(nameof(SubTotalBeforeTax));
                OnPropertyChanged(nameof(TaxAmount));
                OnPropertyChanged(nameof(SubTotal));
            }
        } 
    }
    
    /// <summary>
    /// Percentages are on a 0–100 scale. For example, Price 100, discount 10, tax 15 and quantity 2
    /// give a discounted price of 90, a pre-tax subtotal of 180, tax of 27 and a subtotal of 207.
    /// </summary>
    public decimal DiscountedPrice => Price * (1 - (DiscountPercentage / 100));
    public decimal SubTotalBeforeTax => DiscountedPrice * Quantity;
    public decimal TaxAmount => SubTotalBeforeTax * (TaxPercentage / 100);
    public decimal SubTotal => SubTotalBeforeTax + TaxAmount;
}
