/*
 * Whether a batch item is a folder or an asset.
 */
namespace Domain.Enums;

public enum BatchItemType
{
    Folder, Asset
}
