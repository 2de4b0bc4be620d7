/*
 * Event carrying the ids of newly created CI assets, grouped by the CI id of their parent.
 */
using Domain.Common;

namespace Application.Events.Assets;

public class CiAssetsCreated : BaseEvent
{
    public required Dictionary<string, List<CiAssetCreatedEventInfo>> AssetsByParentCiId { get; init; }
}

public record CiAssetCreatedEventInfo
{
    public required string Id { get; init; }
}
