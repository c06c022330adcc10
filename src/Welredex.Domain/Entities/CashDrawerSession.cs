namespace Welredex.Domain.Entities;

public class CashDrawerSession : BaseEntity
{
    public Guid UserId { get; set; }
    public User? User { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public decimal OpeningBalance { get; set; }
    public decimal? ExpectedCash { get; set; }
    public decimal? ActualCash { get; set; }
    public decimal? Difference { get; set; }
    public string? Notes { get; set; }
}
