/*
 * JSON body naming the part numbers to fetch upload slots for.
 */
using System.Text.Json.Serialization;

namespace Uploader.Services.Models;

internal class GetBatchUploadUrlsRequest
{
    [JsonPropertyName("partNumbers")]
    public List<int> PartNumbers { get; set; } = default!;
}
