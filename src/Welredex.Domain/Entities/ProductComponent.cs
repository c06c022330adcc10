/*
 * Pairs a main product with one of its component products and the quantity of that component.
 */
namespace Welredex.Domain.Entities;

public class ProductComponent : BaseEntity
{
    public Guid MainProductId { get; set; }
    public Guid ComponentProductId { get; set; }
    public Product? ComponentProduct { get; set; }
    public decimal Quantity { get; set; }
}
