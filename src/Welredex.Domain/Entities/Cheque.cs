namespace Welredex.Domain.Entities;

public class Cheque : BaseEntity
{
    public string ChequeNumber { get; set; } = string.Empty;
    public string BankName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public DateTime DueDate { get; set; }
    public bool IsCollected { get; set; }
    public DateTime? CollectedDate { get; set; }
}
