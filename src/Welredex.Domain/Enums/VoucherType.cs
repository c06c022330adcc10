/*
 * Tells whether a Voucher is a receipt or a payment.
 */
namespace Welredex.Domain.Enums;

public enum VoucherType
{
    Receipt,
    Payment
}
