namespace Welredex.Domain.Entities;

public enum PaymentMethod
{
    Cash,
    Bank,
    Cheque,
    /// <summary>Not paid now: owed by the customer.</summary>
    OnCredit
}
