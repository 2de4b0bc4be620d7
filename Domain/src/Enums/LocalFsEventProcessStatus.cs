/*
 * Processing states of a captured local file-system event, including Skipped.
 */
namespace Domain.Enums;

public enum LocalFsEventProcessStatus
{
    Pending, Processing, Processed, Skipped, Failed
}
