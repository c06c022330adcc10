namespace Welredex.Domain.Entities;

public class PriceList : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
}
