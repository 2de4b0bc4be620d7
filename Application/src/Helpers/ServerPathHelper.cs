/*
 * Joins a parent server path with an upload item's name. Downloads or a blank parent path yield
 * null.
 */
using Domain.Enums;

namespace Application.Helpers;

public class ServerPathHelper
{
    public static string? ResolveBatchItemServerPath(string itemName, string? parentServerPath,
        TransferDirection direction)
    {
        if (direction == TransferDirection.Download)
        {
            return null;
        }
        
        if (string.IsNullOrWhiteSpace(parentServerPath))
        {
            return null;
        }
        // Only the last path segment is kept, e.g. "a/b.txt" gives "b.txt", so the item lands
        // directly under the parent.
        var sanitizedName = Path.GetFileName(itemName);
        return Path.Combine(parentServerPath, sanitizedName);
    }
}
