/*
 * A receipt or payment voucher that names a main and a contra account and may be tied to a
 * customer or supplier, with its number, amount, description, date and user.
 */
using Welredex.Domain.Enums;

namespace Welredex.Domain.Entities;

public class Voucher : BaseEntity
{
    public string VoucherNumber { get; set; } = string.Empty;
    public VoucherType Type { get; set; }
    public decimal Amount { get; set; }
    public string Description { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    public Guid MainAccountId { get; set; }
    public Guid ContraAccountId { get; set; }
    public Guid? CustomerId { get; set; }
    public Guid? SupplierId { get; set; }
    public Guid UserId { get; set; }
}
