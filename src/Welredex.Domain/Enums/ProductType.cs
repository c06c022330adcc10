namespace Welredex.Domain.Enums;

public enum ProductType
{
    Standard,
    /// <summary>Sold by weight or volume; Weight is the same value.</summary>
    Weighted,
    Weight = Weighted,
    Service,
    Manufactured,
    Bundle,
    Kit,
    Composite
}
