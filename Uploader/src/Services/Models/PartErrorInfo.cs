/*
 * One per-part error read from JSON. Every field is nullable, so entries missing a part number or
 * an error code still deserialize.
 */
using System.Text.Json.Serialization;

namespace Uploader.Services.Models;

internal class PartErrorInfo
{
    [JsonPropertyName("partNumber")]
    public int? PartNumber { get; set; }

    [JsonPropertyName("kind")]
    public string? Kind { get; set; }

    [JsonPropertyName("errorCode")]
    public string? ErrorCode { get; set; }

    [JsonPropertyName("errorMessage")]
    public string? ErrorMessage { get; set; }
}
