/*
 * Carries an asset id and a part count; either may be null.
 */
namespace Uploader.Services.Models;

internal class AssetUploadResponse
{
    public string? AssetId { get; set; }

    public int? PartCount { get; set; }
}
