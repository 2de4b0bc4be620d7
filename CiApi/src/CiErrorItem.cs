namespace CiApi;

/// <summary>
/// Represents an error item from a CI API response.
/// </summary>
public class CiErrorItem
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
    /// The kind of item that caused the error (e.g., "Asset", "Folder").
    /// </summary>
    public string? Kind { get; set; }

    /// <summary>
    /// The error code for programmatic handling.
    /// </summary>
    public string? Code { get; set; }

    /// <summary>
    /// The human-readable error message.
    /// </summary>
    public string? Message { get; set; }

    /// <summary>
    /// Indicates whether this error represents an insufficient space available condition.
    /// </summary>
    /// <returns>True if the error is an insufficient space error; otherwise, false.</returns>
    public bool IsInsufficientSpaceAvailableError()
    {
        // Ordinal, case-sensitive match; a null Code yields false. Mirrors the check on
        // CiApiException so bulk item errors and whole-request errors are tested the same way.
        return this.Code == "InsufficientSpaceAvailable";
    }
}
