namespace Welredex.Domain.Entities;

public enum DrawerTransactionType
{
    Opening,
    Sale,
    CashIn,
    CashOut,
    ExpensePayment
}
