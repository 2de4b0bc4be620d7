/*
 * Holds a list of batch items and a map from a long item id to a list of int part numbers, with a
 * constructor and Deconstruct for positional creation and unpacking.
 */
using Domain.Entities;

namespace Application.Downloads.Commands;

public record QueueDownloadAssetsResponse : IApplicationResponse
{
    /// <summary>
    /// Stores both arguments as given, without null checks.
    /// </summary>
    public QueueDownloadAssetsResponse(List<BatchItem> Items, Dictionary<long, List<int>> CompletedPartsByItemId)
    {
        this.Items = Items;
        this.CompletedPartsByItemId = CompletedPartsByItemId;
    }

    public List<BatchItem> Items { get; init; }
    public Dictionary<long, List<int>> CompletedPartsByItemId { get; init; }

    /// <summary>
    /// Lets callers write var (items, parts) = response.
    /// </summary>
    public void Deconstruct(out List<BatchItem> Items, out Dictionary<long, List<int>> CompletedPartsByItemId)
    {
        Items = this.Items;
        CompletedPartsByItemId = this.CompletedPartsByItemId;
    }
}
