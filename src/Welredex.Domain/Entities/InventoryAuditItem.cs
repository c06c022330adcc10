namespace Welredex.Domain.Entities;

public class InventoryAuditItem : BaseEntity
{
    public Guid InventoryAuditId { get; set; }
    public Guid ProductId { get; set; }
    public Product? Product { get; set; }
    public decimal SystemQuantity { get; set; }
    public decimal PhysicalQuantity { get; set; }
    public decimal Difference => PhysicalQuantity - SystemQuantity;
}
