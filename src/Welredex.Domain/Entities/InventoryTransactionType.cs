namespace Welredex.Domain.Entities;

public enum InventoryTransactionType
{
    Purchase,
    Sale,
    Return,
    Adjustment,
    CorrectionIn,
    CorrectionOut
}
