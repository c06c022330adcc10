/*
 * Holds one received lot of a product: its batch number, quantity, arrival date and expiry date.
 */
namespace Welredex.Domain.Entities;

public class ProductBatch : BaseEntity
{
    public Guid ProductId { get; set; }
    public string BatchNumber { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public DateTime ExpiryDate { get; set; }
    public DateTime ReceivedDate { get; set; }
}
