/*
 * One returned line, tied to the sale item it comes from and to its product, with its quantity and
 * prices.
 */
namespace Welredex.Domain.Entities;

public class SaleReturnItem : BaseEntity
{
    public Guid SaleReturnId { get; set; }
    public Guid SaleItemId { get; set; }
    public Guid ProductId { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal CostPrice { get; set; }
}
