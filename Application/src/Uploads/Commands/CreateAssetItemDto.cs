/*
 * Maps upload DTOs to CiApi CreateAssetItem requests, one item per DTO, placing SpaceId in either
 * CatalogId or WorkspaceId.
 */
using CiApi;

namespace Application.Uploads.Commands;
public static class CreateAssetItemDtoExtensions
{
    /// <summary>
    /// Keeps input order. An empty list gives an empty list, and a null list throws from Select.
    /// </summary>
    public static List<CreateAssetItem> ToCreateAssetItems(this List<CreateAssetItemDto> dtos)
    {
        return dtos.Select(dto => dto.ToCreateAssetItem()).ToList();
    }
}
public class CreateAssetItemDto
{
    public required long BatchItemId { get; set; }
    public required string Name { get; set; }
    public required long Size { get; set; }
    public required string SpaceId { get; set; }
    public required string FolderId { get; set; }
    public required bool IsCatalog { get; set; }
    public CreateAssetItem ToCreateAssetItem()
    {
        var item = new CreateAssetItem
        {
            Name = Name,
            Size = Size,
            WorkspaceId = null,
            CatalogId = null,
            FolderId = FolderId
        };
        // Exactly one of the two ids is set. For example, IsCatalog true with SpaceId "s1" gives
        // CatalogId "s1" and WorkspaceId null.
        if (IsCatalog)
        {
            item.CatalogId = SpaceId;
        }
        else
        {
            item.WorkspaceId = SpaceId;
        }
        return item;
    }
}
