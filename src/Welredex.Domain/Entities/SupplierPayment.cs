/*
 * A payment to a supplier: amount, method, optional reference and notes, and its date.
 */
namespace Welredex.Domain.Entities;

public class SupplierPayment : BaseEntity
{
    public Guid SupplierId { get; set; }
    public decimal Amount { get; set; }
    public PaymentMethod Method { get; set; }
    public string? ReferenceNumber { get; set; }
    public string? Notes { get; set; }
    public DateTime PaymentDate { get; set; }
}
