/*
 * A return against one sale, with its own number, date, total, user and returned lines.
 */
namespace Welredex.Domain.Entities;

public class SaleReturn : BaseEntity
{
    public Guid SaleId { get; set; }
    public string ReturnNumber { get; set; } = string.Empty;
    public DateTime ReturnDate { get; set; }
    public decimal TotalAmount { get; set; }
    public Guid UserId { get; set; }
    public ICollection<SaleReturnItem> Items { get; set; } = new List<SaleReturnItem>();
}
