/*
 * One sale line with its quantity, the part returned, unit and cost prices, discount and total.
 * Its product can't be deleted while the line exists.
 */
namespace Welredex.Domain.Entities;

public class SaleItem : BaseEntity
{
    public Guid SaleId { get; set; }
    public Sale? Sale { get; set; }
    public Guid ProductId { get; set; }
    public Product? Product { get; set; }
    public decimal Quantity { get; set; }
    public decimal ReturnedQuantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal CostPrice { get; set; }
    public decimal Discount { get; set; }
    public decimal Total { get; set; }
}
