/*
 * A purchase from a supplier, with its reference, date, user, total and paid amounts, whether and
 * when it was received, and its lines. The supplier can't be deleted while this purchase exists.
 */
namespace Welredex.Domain.Entities;

public class Purchase : BaseEntity
{
    public string ReferenceNumber { get; set; } = string.Empty;
    public DateTime PurchaseDate { get; set; }
    public Guid SupplierId { get; set; }
    public Supplier? Supplier { get; set; }
    public Guid UserId { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal PaidAmount { get; set; }
    public bool IsReceived { get; set; }
    public DateTime? ReceivedDate { get; set; }
    public ICollection<PurchaseItem> Items { get; set; } = new List<PurchaseItem>();
}
