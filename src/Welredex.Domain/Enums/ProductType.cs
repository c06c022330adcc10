namespace Welredex.Domain.Enums;

public enum ProductType
{
    Standard,
    /// <summary>Sold by weight or volume.</summary>
    Weighted,
    Service,
    Manufactured,
    Bundle,
    Kit,
    Composite
}
