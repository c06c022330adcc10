/*
 * Join row giving one user one role, with the role loadable.
 */
namespace Welredex.Domain.Entities;

public class UserRole : BaseEntity
{
    public Guid UserId { get; set; }
    public Guid RoleId { get; set; }
    public Role? Role { get; set; }
}
