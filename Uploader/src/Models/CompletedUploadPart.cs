/*
 * Records a finished part's number and its ETag, which may be absent.
 */
namespace Uploader.Models;

public class CompletedUploadPart
{
    public required int PartNumber { get; set; }

    public string? ETag { get; set; }
}
