/*
 * Defines event type names as string constants whose values equal their own identifiers through
 * nameof, so MoveAsset is "MoveAsset". Singular and plural asset forms are separate values, such
 * as TrashAsset and TrashAssets, so matching code must check both where both apply. Folder
 * operations have only singular forms.
 */
namespace CiApi.Models;

public static class CiApiEventTypes
{
    public const string CreateAsset = nameof(CreateAsset);
    public const string UploadAsset = nameof(UploadAsset);
    public const string TrashAsset = nameof(TrashAsset);
    public const string TrashAssets = nameof(TrashAssets);
    public const string UntrashAsset = nameof(UntrashAsset);
    public const string UntrashAssets = nameof(UntrashAssets);
    public const string RenameAsset = nameof(RenameAsset);
    public const string RenameFolder = nameof(RenameFolder);
    public const string DeleteAsset = nameof(DeleteAsset);
    public const string DeleteAssets = nameof(DeleteAssets);
    public const string CopyAsset = nameof(CopyAsset);
    public const string CopyAssets = nameof(CopyAssets);
    public const string MoveAssets = nameof(MoveAssets);
    public const string MoveAsset = nameof(MoveAsset);
    public const string CreateFolder = nameof(CreateFolder);
    public const string CopyFolder = nameof(CopyFolder);
    public const string TrashFolder = nameof(TrashFolder);
    public const string UntrashFolder = nameof(UntrashFolder);
    public const string DeleteFolder = nameof(DeleteFolder);
    public const string MoveFolder = nameof(MoveFolder);
}
