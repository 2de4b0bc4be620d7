/*
 * Progress of cleanup work for a batch: pending, in progress, completed or failed.
 */
namespace Domain.Enums;

public enum BatchCleanupStatus
{
    Pending, InProgress, Completed, Failed
}
