/*
 * One completed entry read from JSON: a part number and an optional kind string.
 */
using System.Text.Json.Serialization;

namespace Uploader.Services.Models;

internal class CompletedPartInfo
{
    [JsonPropertyName("kind")]
    public string? Kind { get; set; }

    [JsonPropertyName("partNumber")]
    public int PartNumber { get; set; }
}
