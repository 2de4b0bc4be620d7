/*
 * Maps a CreateFolderRequest into the body sent to the folders endpoint. It routes the space id to
 * either the workspace field or the catalog field, and gives catalog folders an access list.
 */
namespace CiApi.Models;

internal class CreateFolderApiRequest
{
    public string? Name { get; set; }
    public string? ParentFolderId { get; set; }

    public string? WorkspaceId { get; set; }

    public string? CatalogId { get; set; }

    public CatalogFolderAcl? Acl { get; set; }

    public CreateFolderApiRequest(CreateFolderRequest request)
    {
        this.Name = request.Name;
        this.ParentFolderId = request.ParentFolderId;
        if (!request.IsCatalog)
        {
            this.WorkspaceId = request.SpaceId;
            // Workspace folders stop here, which leaves CatalogId and Acl null so the shared
            // serializer options omit them.
            return;
        }

        this.CatalogId = request.SpaceId;

        // A catalog folder with no parent gets its own access list, with the requesting user as
        // its only FolderAdmin; a nested catalog folder inherits its parent's access.
        var isCreatingRootCatalogFolder = string.IsNullOrWhiteSpace(request.ParentFolderId);
        if (isCreatingRootCatalogFolder)
        {
            this.Acl = new CatalogFolderAcl
            {
                Inherits = false,
                Entries =
                [
                    new CatalogFolderAclEntry
                    {
                        RoleId = "FolderAdmin",
                        SubjectIds = [request.CiUserId]
                    }
                ]
            };
        }
        else
        {
            this.Acl = new CatalogFolderAcl { Inherits = true };
        }
    }
}

public class CatalogFolderAcl
{
    public required bool Inherits { get; set; }
    public List<CatalogFolderAclEntry>? Entries { get; set; }
}

public class CatalogFolderAclEntry
{
    public required string RoleId { get; set; }
    public required List<string> SubjectIds { get; set; } = [];
}
