/*
 * Sets one product's price within one price list.
 */
namespace Welredex.Domain.Entities;

public class ProductPrice : BaseEntity
{
    public Guid PriceListId { get; set; }
    public Guid ProductId { get; set; }
    public decimal Price { get; set; }
}
