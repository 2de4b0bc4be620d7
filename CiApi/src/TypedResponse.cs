namespace CiApi;

/// <summary>
/// Generic bulk response wrapper for CI API operations.
/// </summary>
/// <typeparam name="T">The type of item in the response.</typeparam>
public class CiBulkResponse<T>
{
    /// <summary>
    /// Gets or sets the list of successfully processed items.
    /// </summary>
    public List<T> Items { get; set; } = [];

    /// <summary>
    /// Gets or sets the list of errors that occurred during processing.
    /// </summary>
    public List<CiErrorItem> Errors { get; set; } = [];
}

/// <summary>
/// Response from the create asset endpoint.
/// </summary>
public class CreateAssetResponse
{
    /// <summary>
    /// The number of requested assets.
    /// </summary>
    public int Count { get; set; }

    /// <summary>
    /// The created assets.
    /// </summary>
    public List<CreateAssetResponseItem> Items { get; set; } = [];

    /// <summary>
    /// The error assets.
    /// </summary>
    public List<CiErrorItem> Errors { get; set; } = [];
}

/// <summary>
/// Represents a single item in the create asset response.
/// </summary>
public class CreateAssetResponseItem
{
    /// <summary>
    /// The asset ID of the created asset.
    /// </summary>
    public string Id { get; set; }

    /// <summary>
    /// The name of the created asset.
    /// </summary>
    public string Name { get; set; }
}
