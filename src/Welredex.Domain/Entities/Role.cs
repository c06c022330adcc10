namespace Welredex.Domain.Entities;

public class Role : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    /// <summary>Comma-separated permission names; "*" grants every permission.</summary>
    public string Permissions { get; set; } = string.Empty;
}
