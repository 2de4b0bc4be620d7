/*
 * Describes an upload to resume: asset id, optional file path, part count, parts already done, and
 * a part size that defaults to 5 MiB (5,242,880 bytes).
 */
using System.Collections.Generic;

namespace Uploader.Models;

public class ResumeUploadRequest
{
    public required string AssetId { get; set; }

    public string? FilePath { get; set; }

    public int PartCount { get; set; }

    public List<int> UploadedPartNumbers { get; set; } = new();

    public List<CompletedUploadPart> UploadedParts { get; set; } = new();

    public long PartSize { get; set; } = 5 * 1024 * 1024;
}
