using System.Text.Json.Serialization;

namespace Uploader.Services.Models;

internal class UploadPartInfo
{
    [JsonPropertyName("partNumber")]
    public int PartNumber { get; set; }

    /// <summary>
    /// Pre-signed URL the part bytes are uploaded to via <c>HTTP PUT</c>.
    /// </summary>
    [JsonPropertyName("uploadUrl")]
    public string? UploadUrl { get; set; }

    /// <summary>
    /// Offsets are inclusive byte positions: EndOffset = StartOffset + Size - 1.
    /// </summary>
    [JsonPropertyName("startOffset")]
    public long StartOffset { get; set; }

    [JsonPropertyName("endOffset")]
    public long EndOffset { get; set; }

    [JsonPropertyName("size")]
    public long Size { get; set; }

    /// <summary>
    /// Optional server tag describing the part.
    /// </summary>
    [JsonPropertyName("kind")]
    public string? Kind { get; set; }
}
