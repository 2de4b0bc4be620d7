/*
 * Event describing a folder created in CI: its name, CI id, space, and an optional parent CI id.
 */
using Domain.Common;

namespace Application.Events.Folders;

public class CiFolderCreated: BaseEvent
{
    
    public required string Name { get; init; }
    
    public required string CiId { get; init; }
    
    public string ParentCiId { get; init; }
    
    public required string SpaceId { get; init; }
}
