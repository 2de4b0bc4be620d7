/*
 * Upload slots for the requested parts; UploadBatchBuilder looks up each incomplete part in Parts
 * by part number.
 */
using System.Text.Json.Serialization;

namespace Uploader.Services.Models;

internal class GetBatchUploadUrlsResponse
{
    [JsonPropertyName("assetId")]
    public string? AssetId { get; set; }

    [JsonPropertyName("parts")]
    public List<UploadPartInfo> Parts { get; set; } = default!;
}
