/*
 * Processing outcome of a remote event: pending, processed or failed.
 */
namespace Domain.Enums;

public enum CiEventStatus
{
    Pending, Processed, Failed
}
