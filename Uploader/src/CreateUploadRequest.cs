/*
 * Names the file to upload; UploadId defaults to a fresh GUID string.
 */
using System;

namespace Uploader;

public class CreateUploadRequest
{
    public required string FilePath { get; set; }
    public string UploadId { get; set; } = Guid.NewGuid().ToString();
}
