/*
 * Join row tying one product to one promotion by their ids.
 */
namespace Welredex.Domain.Entities;

public class PromotionProduct : BaseEntity
{
    public Guid PromotionId { get; set; }
    public Guid ProductId { get; set; }
}
