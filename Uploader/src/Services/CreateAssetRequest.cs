/*
 * Holds an asset's name, byte size and folder ID.
 */
namespace Uploader.Services;

public class CreateAssetRequest
{
    public string Name { get; set; }
    public long Size { get; set; }
    public string FolderId { get; set; }
}
