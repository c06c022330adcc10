/*
 * A supplier with a phone and contact person, a balance, and the purchases made from it.
 */
namespace Welredex.Domain.Entities;

public class Supplier : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string? ContactPerson { get; set; }
    public decimal Balance { get; set; }
    public ICollection<Purchase> Purchases { get; set; } = new List<Purchase>();
}
