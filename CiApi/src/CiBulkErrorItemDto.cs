namespace CiApi;

/// <summary>
/// Data transfer object for bulk operation error items.
/// </summary>
public sealed class CiBulkErrorItemDto
{
    /// <summary>
    /// The ID of the item that caused the error.
    /// </summary>
    public string? Id { get; set; }

    /// <summary>
    /// The name of the item that caused the error.
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// The kind of item that caused the error.
    /// </summary>
    public string? Kind { get; set; }

    /// <summary>
    /// The error code.
    /// </summary>
    public string? ErrorCode { get; set; }

    /// <summary>
    /// The error message.
    /// </summary>
    public string? ErrorMessage { get; set; }
}
