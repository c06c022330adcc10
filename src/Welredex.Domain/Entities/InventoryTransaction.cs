namespace Welredex.Domain.Entities;

public class InventoryTransaction : BaseEntity
{
    public Guid ProductId { get; set; }
    public decimal Quantity { get; set; }
    public InventoryTransactionType Type { get; set; }
    public Guid? SupplierId { get; set; }
    public string? Reference { get; set; }
    public Guid UserId { get; set; }
    public DateTime CreatedAt { get; set; }
}
