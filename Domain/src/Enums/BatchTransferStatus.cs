/*
 * Batch lifecycle states; Paused comes first, so it is the default value.
 */
namespace Domain.Enums;

public enum BatchTransferStatus
{
    Paused, InProgress, Completed, Canceled, Failed
}
