/*
 * Item transfer states; Paused comes first, so default(TransferStatus) is Paused.
 */
namespace Domain.Enums;

public enum TransferStatus
{
    Paused, Pending, InProgress, Completed, Canceled, Failed, Queued
}
