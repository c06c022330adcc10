/*
 * An invoiced sale with its total, discount, tax and final amounts, currency symbol, voided flag,
 * optional customer, user, item lines and payments. Deleting its customer sets CustomerId to null
 * and keeps the sale.
 */
namespace Welredex.Domain.Entities;

public class Sale : BaseEntity
{
    public string InvoiceNumber { get; set; } = string.Empty;
    public DateTime SaleDate { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal FinalAmount { get; set; }
    public string CurrencySymbol { get; set; } = string.Empty;
    public bool IsVoided { get; set; }
    public Guid? CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public Guid UserId { get; set; }
    public ICollection<SaleItem> Items { get; set; } = new List<SaleItem>();
    public ICollection<Payment> Payments { get; set; } = new List<Payment>();
}
