/*
 * Audit categories; three of them count as activity in WatchAuditEntry.
 */
namespace Domain.Enums;

public enum WatchAuditEventCategory
{
    WatchFolderManagement,
    Discovery,
    Materialization,
    Planning,
    Execution,
    Health
}
