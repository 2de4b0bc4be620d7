/*
 * An audit record for a watch folder, holding a message, current and previous paths, a category
 * and a CiId.
 */
using Domain.Common;
using Domain.Enums;

namespace Domain.Entities;

public class WatchAuditEntry : BaseAuditableEntity
{
    public required long WatchFolderId { get; set; }
    public required string CiId { get; set; }
    public required string Message { get; set; }
    public required string ResourcePath { get; set; }
    public required string PreviousResourcePath { get; set; }
    public required WatchAuditEventCategory Category { get; set; }
    public WatchFolder? WatchFolder { get; set; }

    /// <summary>
    /// Materialization, Planning and Execution count as activity; WatchFolderManagement, Discovery
    /// and Health do not.
    /// </summary>
    public bool RepresentsActivity() =>
        Category is WatchAuditEventCategory.Materialization or WatchAuditEventCategory.Planning or WatchAuditEventCategory.Execution;
}
