/*
 * One numbered part of a multipart transfer for a batch item, with its size and an optional ETag.
 */
using Domain.Common;

namespace Domain.Entities;

public class FilePart : BaseAuditableEntity
{
    public required int PartNumber { get; set; }
    public required long PartSize { get; set; }
    public string? ETag { get; set; }

    public required long BatchId { get; set; }
    public BatchTransfer? Batch { get; set; }

    public required long BatchItemId { get; set; }
    public BatchItem? BatchItem { get; set; }

    /// <summary>
    /// Identity is the part number, item id and batch id only; Id, size and ETag are ignored.
    /// GetHashCode combines the same three fields, so hashed sets treat matching parts as one.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj is not FilePart other) return false;
        return PartNumber == other.PartNumber && BatchItemId == other.BatchItemId && BatchId == other.BatchId;
    }

    public override int GetHashCode() => HashCode.Combine(PartNumber, BatchItemId, BatchId);
}
