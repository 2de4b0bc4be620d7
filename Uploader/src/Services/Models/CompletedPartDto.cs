using System.Text.Json.Serialization;

namespace Uploader.Services.Models;

/// <summary>
/// A part number paired with the checksum of its uploaded bytes.
/// </summary>
internal class CompletedPartDto
{
    [JsonPropertyName("partNumber")]
    public int PartNumber { get; set; }

    /// <summary>
    /// Checksum of the uploaded part bytes.
    /// </summary>
    [JsonPropertyName("checksum")]
    public string? Checksum { get; set; }
}
