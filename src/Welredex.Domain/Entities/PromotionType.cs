/*
 * The two kinds of promotion a Promotion record can carry.
 */
namespace Welredex.Domain.Entities;

public enum PromotionType
{
    Percentage,
    BuyXGetY
}
