/*
 * Holds the asset id returned for a finished upload; it may be null.
 */
namespace Uploader.Services.Models;

internal class CompleteUploadResponse
{
    public string? AssetId { get; set; }
}
