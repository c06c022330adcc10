/*
 * An inventory audit is either a draft or completed.
 */
namespace Welredex.Domain.Enums;

public enum InventoryAuditStatus
{
    Draft,
    Completed
}
