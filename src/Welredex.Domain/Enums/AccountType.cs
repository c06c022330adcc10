/*
 * The five account kinds; the seeded chart of accounts has one top group of each.
 */
namespace Welredex.Domain.Enums;

public enum AccountType
{
    Asset,
    Liability,
    Equity,
    Revenue,
    Expense
}
