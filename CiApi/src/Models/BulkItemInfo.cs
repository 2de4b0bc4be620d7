using System.Text.Json.Serialization;

namespace CiApi.Models;

/// <summary>
/// Represents an error response from CI API bulk operations.
/// </summary>
public class BulkItemInfo
{
    /// <summary>
    /// Gets or sets the unique identifier of the asset or folder.
    /// </summary>
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    /// <summary>
    /// Gets or sets the source asset identifier.
    /// </summary>
    [JsonPropertyName("sourceAssetId")]
    public string? SourceAssetId { get; set; }

    /// <summary>
    /// Gets or sets the source element identifier.
    /// </summary>
    [JsonPropertyName("sourceElementId")]
    public string? SourceElementId { get; set; }

    /// <summary>
    /// Gets or sets the display name of the asset or folder.
    /// </summary>
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    /// <summary>
    /// Gets or sets the email address associated with the item.
    /// </summary>
    [JsonPropertyName("email")]
    public string? Email { get; set; }

    /// <summary>
    /// Gets or sets the type of item.
    /// </summary>
    [JsonPropertyName("kind")]
    public string? Kind { get; set; }

    /// <summary>
    /// Gets or sets the CI catalog identifier.
    /// </summary>
    [JsonPropertyName("catalogId")]
    public string? CatalogId { get; set; }

    /// <summary>
    /// Gets or sets the workspace identifier.
    /// </summary>
    [JsonPropertyName("workspaceId")]
    public string? WorkspaceId { get; set; }

    /// <summary>
    /// Gets or sets the folder identifier.
    /// </summary>
    [JsonPropertyName("folderId")]
    public string? FolderId { get; set; }

    /// <summary>
    /// Gets or sets the folder IDs.
    /// </summary>
    [JsonPropertyName("folderIds")]
    public List<string>? FolderIds { get; set; }

    /// <summary>
    /// Gets or sets the part number in multipart uploads.
    /// </summary>
    [JsonPropertyName("partNumber")]
    public int? PartNumber { get; set; }

    /// <summary>
    /// Gets or sets the error code.
    /// </summary>
    [JsonPropertyName("errorCode")]
    public string? ErrorCode { get; set; }

    /// <summary>
    /// Gets or sets the error message.
    /// </summary>
    [JsonPropertyName("errorMessage")]
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Gets or sets the status of the item.
    /// </summary>
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    /// <summary>
    /// Gets or sets the request item identifier.
    /// </summary>
    [JsonPropertyName("request_item_id")]
    public string? RequestItemId { get; set; }

    /// <summary>
    /// Gets or sets the asset identifier.
    /// </summary>
    [JsonPropertyName("assetId")]
    public string? AssetId { get; set; }
}
