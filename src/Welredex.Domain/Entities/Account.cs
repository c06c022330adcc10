using Welredex.Domain.Enums;

namespace Welredex.Domain.Entities;

public class Account : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public AccountType Type { get; set; }
    public bool IsGroup { get; set; }
    public Guid? ParentAccountId { get; set; }
    public ICollection<Account> SubAccounts { get; set; } = new List<Account>();
    public decimal Balance { get; set; }
}
