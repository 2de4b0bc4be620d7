/*
 * What a batch covers: one file, one folder or multiple resources.
 */
namespace Domain.Enums;

public enum BatchTransferResourceType
{
    File, Folder, Multiple
}
