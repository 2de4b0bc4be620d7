/*
 * Mutable state of one upload part: byte range, target URL, ETag, progress, byte count and
 * completion flags. Equality and hashing use only PartNumber, so two instances with the same
 * number count as equal in sets and dictionaries.
 */
using System;

namespace Uploader.Models;

public class FilePart
{
    public int PartNumber { get; set; }

    public long? StartOffset { get; set; }

    public long? EndOffset { get; set; }

    public long? Size { get; set; }

    public string? UploadUrl { get; set; }

    public string? ETag { get; set; }

    public float Progress { get; set; }

    public bool IsComplete { get; set; }

    public required int BatchNumber { get; set; }

    public bool IsReportedAsComplete { get; set; }

    public long UploadedBytes { get; set; }

    public override bool Equals(object? obj) =>
        obj is FilePart part && this.PartNumber == part.PartNumber;

    public override int GetHashCode() =>
        this.PartNumber.GetHashCode();
}
