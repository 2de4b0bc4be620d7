namespace CiApi;

/// <summary>
/// Data transfer object for CI API error responses.
/// </summary>
public sealed class CiApiErrorDto
{
    /// <summary>
    /// The error message.
    /// </summary>
    public string? Message { get; set; }

    /// <summary>
    /// The request ID for tracking purposes.
    /// </summary>
    public string? RequestId { get; set; }

    /// <summary>
    /// The error code.
    /// </summary>
    public string? Code { get; set; }

    /// <summary>
    /// The list of detailed errors.
    /// </summary>
    public List<CiBulkErrorItemDto> Errors { get; set; } = [];
}
