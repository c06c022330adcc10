namespace Welredex.Domain.Entities;

public class DrawerTransaction : BaseEntity
{
    public Guid SessionId { get; set; }
    public decimal Amount { get; set; }
    public DrawerTransactionType Type { get; set; }
    public string? Description { get; set; }
    public DateTime TransactionTime { get; set; }
}
