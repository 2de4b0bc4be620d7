/*
 * Takes a CI API bulk-operation failure and returns the ids of assets whose per-item error code
 * says they are already trashed, deleted or not found.
 */
using System.Text.Json;
using CiApi;

namespace Application.Common.Extensions;

public static class CiApiExceptionExtensions
{
    private static readonly HashSet<string> TerminalTrashAssetErrorCodes = new(StringComparer.Ordinal)
    {
        "AssetTrashed",
        "AssetDeleted",
        "AssetNotFound"
    };

    public static HashSet<string> GetTerminalTrashAssetIds(this CiApiException exception)
    {
        // Any other top-level code, or an exception with no per-item errors, yields an empty set.
        if (exception.Code != "BulkOperationFailed" || exception.Errors == null)
        {
            return [];
        }

        // Errors without an id or a code are skipped, and duplicate ids collapse into one entry in
        // the ordinal set.
        return exception.Errors
            .Where(error =>
                !string.IsNullOrEmpty(error.Id) &&
                error.Code != null &&
                TerminalTrashAssetErrorCodes.Contains(error.Code))
            .Select(error => error.Id!)
            .ToHashSet(StringComparer.Ordinal);
    }
}
