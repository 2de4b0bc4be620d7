/*
 * Input for uploading a file into a folder and space. ShouldCreateAsset is true when AssetId is
 * null or blank, or when PartCount is 0.
 */
namespace Uploader.Models;

public class UploadAssetRequest
{
    public required string FilePath { get; set; }

    public required string FolderId { get; set; }

    public required string SpaceId { get; set; }

    public bool IsCatalog { get; set; }

    public string? AssetId { get; set; }

    public int PartCount { get; set; }

    public long PartSize { get; set; } = 5 * 1024 * 1024;

    public bool HasAssetId() => !string.IsNullOrWhiteSpace(AssetId);

    public bool ShouldCreateAsset() => !HasAssetId() || PartCount == 0;
}
