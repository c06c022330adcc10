using Welredex.Domain.Enums;

namespace Welredex.Domain.Entities;

public class InventoryAudit : BaseEntity
{
    public DateTime AuditDate { get; set; }
    public string? Notes { get; set; }
    public InventoryAuditStatus Status { get; set; }
    public ICollection<InventoryAuditItem> Items { get; set; } = new List<InventoryAuditItem>();
}
