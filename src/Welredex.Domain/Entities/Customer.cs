namespace Welredex.Domain.Entities;

public class Customer : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public decimal DiscountPercentage { get; set; }
    public decimal CurrentDebt { get; set; }
    public ICollection<Sale> Sales { get; set; } = new List<Sale>();
}
