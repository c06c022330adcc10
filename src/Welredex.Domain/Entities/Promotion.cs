/*
 * A promotion of one PromotionType kind, with a value, required and free quantities, a date range,
 * an active flag and its linked products.
 */
namespace Welredex.Domain.Entities;

public class Promotion : BaseEntity
{
    public PromotionType Type { get; set; }
    public decimal Value { get; set; }
    public decimal RequiredQuantity { get; set; }
    public decimal FreeQuantity { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public bool IsActive { get; set; }
    public ICollection<PromotionProduct> Products { get; set; } = new List<PromotionProduct>();
}
