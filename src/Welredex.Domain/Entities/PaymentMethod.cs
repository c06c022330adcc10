namespace Welredex.Domain.Entities;

public enum PaymentMethod
{
    Cash,
    Bank,
    Cheque,
    /// <summary>Not paid now: owed by the customer. OnCredit and Credit are the same value.</summary>
    Debt,
    OnCredit = Debt,
    Credit = Debt
}
