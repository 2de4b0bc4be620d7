/*
 * JSON body listing a batch's part numbers, serialized as "partNumbers".
 */
using System.Text.Json.Serialization;

namespace Uploader.Services.Models;

internal class CompleteBatchUploadRequest
{
    [JsonPropertyName("partNumbers")]
    public List<int> PartNumbers { get; set; } = default!;
}
