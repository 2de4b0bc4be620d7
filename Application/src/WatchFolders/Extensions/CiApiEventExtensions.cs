/*
 * Extension methods on CiApiEvent that read distinct ids, split one event into one event per asset
 * or per folder, and pick assets or folders by their Context label. Context is compared after
 * ToLower, so "Source" and "SOURCE" both match. Each getter falls back to a second label: "source"
 * falls back to "child" and "target" to "parent".
 */
using CiApi.Models;
using CiApi.Models.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Application.WatchFolders.Extensions;

public static class CiApiEventExtensions
{
    public static List<string> GetCiAssetIds(this CiApiEvent @event)
    {
        // Distinct keeps first-seen order, so asset ids a, b, a give [a, b].
        return @event.Assets.Select(asset => asset.Id).Distinct().ToList();
    }
    public static List<string> GetCiFolderIds(this CiApiEvent @event)
    {
        return @event.Folders.Select(folder => folder.Id).Distinct().ToList();
    }

    /// <summary>
    /// Example: an event with assets A, B, A yields two events, one holding only A and one only B.
    /// Each copy keeps the original Id, type, creator, folders and spaces. An event with no assets
    /// yields an empty list.
    /// </summary>
    public static List<CiApiEvent> UnwindAssets(this CiApiEvent @event)
    {
        var split = new List<CiApiEvent>();
        // DistinctBy keeps the first asset seen for each Id, so a later duplicate with different
        // context is dropped.
        foreach (var asset in @event.Assets.DistinctBy(asset => asset.Id))
        {
            var singleEvent = new CiApiEvent
            {
                Id = @event.Id,
                Type = @event.Type,
                CreatedOn = @event.CreatedOn,
                CreatedBy = @event.CreatedBy,
                Assets = [asset],
                Folders = @event.Folders,
                Spaces = @event.Spaces
            };
            split.Add(singleEvent);
        }
        return split;
    }

    /// <summary>
    /// Works like UnwindAssets but on folders: one copy per distinct folder Id, each with the full
    /// asset list.
    /// </summary>
    public static List<CiApiEvent> UnwindFolders(this CiApiEvent @event)
    {
        var split = new List<CiApiEvent>();
        foreach (var folder in @event.Folders.DistinctBy(folder => folder.Id))
        {
            var singleEvent = new CiApiEvent
            {
                Id = @event.Id,
                Type = @event.Type,
                CreatedOn = @event.CreatedOn,
                CreatedBy = @event.CreatedBy,
                Folders = [folder],
                Assets = @event.Assets,
                Spaces = @event.Spaces
            };
            split.Add(singleEvent);
        }
        return split;
    }

    public static MiniFolder? GetSourceFolder(this CiApiEvent @event)
    {
        // The ?. skips folders with a null Context. A "child" folder is used only when no "source"
        // folder exists, and null comes back when neither label is present.
        var sourceFolder = @event.Folders.FirstOrDefault(folder => folder.Context?.ToLower() == "source");
        if (sourceFolder != null)
            return sourceFolder;

        return @event.Folders.FirstOrDefault(folder => folder.Context?.ToLower() == "child");
    }

    /// <summary>
    /// Mirrors GetSourceFolder: a "target" folder wins, then "parent", else null.
    /// </summary>
    public static MiniFolder? GetTargetFolder(this CiApiEvent @event)
    {
        var targetFolder = @event.Folders.FirstOrDefault(folder => folder.Context?.ToLower() == "target");
        if (targetFolder != null)
            return targetFolder;

        return @event.Folders.FirstOrDefault(folder => folder.Context?.ToLower() == "parent");
    }

    /// <summary>
    /// Same rule for assets: the first "source" asset, otherwise the first "child", otherwise null.
    /// </summary>
    public static MiniAsset? GetSourceAsset(this CiApiEvent @event)
    {
        var sourceAsset = @event.Assets.FirstOrDefault(asset => asset.Context?.ToLower() == "source");
        if (sourceAsset != null)
            return sourceAsset;

        return @event.Assets.FirstOrDefault(asset => asset.Context?.ToLower() == "child");
    }

    public static MiniAsset? GetTargetAsset(this CiApiEvent @event)
    {
        var targetAsset = @event.Assets.FirstOrDefault(asset => asset.Context?.ToLower() == "target");
        if (targetAsset != null)
            return targetAsset;

        return @event.Assets.FirstOrDefault(asset => asset.Context?.ToLower() == "parent");
    }
}
