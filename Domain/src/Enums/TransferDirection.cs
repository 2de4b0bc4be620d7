/*
 * Direction of a transfer: upload or download.
 */
namespace Domain.Enums;

public enum TransferDirection
{
    Upload, Download
}
