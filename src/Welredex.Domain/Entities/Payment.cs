namespace Welredex.Domain.Entities;

public class Payment : BaseEntity
{
    public Guid SaleId { get; set; }
    public decimal Amount { get; set; }
    public PaymentMethod Method { get; set; }
}
