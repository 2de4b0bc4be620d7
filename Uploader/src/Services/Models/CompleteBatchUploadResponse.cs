using System.Text.Json.Serialization;

namespace Uploader.Services.Models;

/// <summary>
/// Per-batch result, where the counts sit alongside the detailed lists.
/// </summary>
internal class CompleteBatchUploadResponse
{
    /// <summary>
    /// Tallies are reported separately from the Complete and Errors lists.
    /// </summary>
    [JsonPropertyName("completeCount")]
    public int CompleteCount { get; set; }

    [JsonPropertyName("errorCount")]
    public int ErrorCount { get; set; }

    [JsonPropertyName("errors")]
    public List<PartErrorInfo> Errors { get; set; } = new();

    /// <summary>
    /// One entry per part number that the server completed.
    /// </summary>
    [JsonPropertyName("complete")]
    public List<CompletedPartInfo> Complete { get; set; } = new();
}
