using System.Text.Json.Serialization;

namespace Uploader.Services.Models;

/// <summary>
/// Typed projection of the <c>{code, message, requestId}</c> JSON error body.
/// Fields stay nullable so a partial or malformed error body still deserializes.
/// </summary>
public class CiApiErrorBody
{
    [JsonPropertyName("code")]
    public string? Code { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("requestId")]
    public string? RequestId { get; set; }
}
