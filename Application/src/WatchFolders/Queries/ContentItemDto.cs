/*
 * Gives watched directories and watched files one row shape, so a single listing can hold both,
 * and the nested AutoMapper profile says how each source fills it. Folder rows take parent and
 * direction from the directory and its watch folder, while file rows reach the watch folder
 * through their directory and report zero for all four counts. Speed and SecondsRemaining are left
 * out of both maps and stay zero unless set afterwards, which is why only they have setters.
 */
namespace Application.WatchFolders.Queries;

public class ContentItemDto
{
    public required long Id { get; init; }
    public required long WatchFolderId { get; init; }
    public long? ParentFolderId { get; init; }
    public required string Name { get; init; }
    public required string Path { get; init; }
    public required long FileCount { get; init; } = 0;
    public required long FolderCount { get; init; } = 0;
    public required long Size { get; init; }
    public required long CompletedCount { get; init; } = 0;
    public required long FailedCount { get; init; } = 0;
    public required ContentItemType Type { get; init; }
    public required WatchFolderSyncStatus SyncStatus { get; init; }
    public required WatchFolderDirection Direction { get; init; }
    public required DateTime CreatedOn { get; init; }
    public DateTime? ModifiedOn { get; init; }
    /// <summary>
    /// Live transfer figures set after mapping, since both maps ignore them.
    /// </summary>
    public long Speed { get; set; } = 0;
    public float SecondsRemaining { get; set; } = 0;

    private class Mapping : Profile
    {
        public Mapping()
        {
            // Members not named here, such as Name, Size and the counts, come from same-named
            // directory members by AutoMapper convention.
            CreateMap<WatchDirectory, ContentItemDto>()
                .ForMember(dest => dest.Type, opt => opt.MapFrom(src => ContentItemType.Folder))
                .ForMember(dest => dest.ParentFolderId, opt => opt.MapFrom(src => src.ParentWatchDirectoryId))
                .ForMember(dest => dest.Direction, opt => opt.MapFrom(src => src.WatchFolder.Direction))
                .ForMember(dest => dest.WatchFolderId, opt => opt.MapFrom(src => src.WatchFolderId))
                .ForMember(dest => dest.Speed, opt => opt.Ignore())
                .ForMember(dest => dest.SecondsRemaining, opt => opt.Ignore());

            // File rows need the WatchDirectory navigation and its WatchFolder for folder id and
            // direction, and the counts are forced to 0L since a file has no children.
            CreateMap<WatchFile, ContentItemDto>()
                .ForMember(dest => dest.WatchFolderId, opt => opt.MapFrom(src => src.WatchDirectory.WatchFolderId))
                .ForMember(dest => dest.Type, opt => opt.MapFrom(src => ContentItemType.File))
                .ForMember(dest => dest.ParentFolderId, opt => opt.MapFrom(src => src.WatchDirectoryId))
                .ForMember(dest => dest.Direction, opt => opt.MapFrom(src => src.WatchDirectory.WatchFolder.Direction))
                .ForMember(dest => dest.FileCount, opt => opt.MapFrom(src => 0L))
                .ForMember(dest => dest.FolderCount, opt => opt.MapFrom(src => 0L))
                .ForMember(dest => dest.CompletedCount, opt => opt.MapFrom(src => 0L))
                .ForMember(dest => dest.FailedCount, opt => opt.MapFrom(src => 0L))
                .ForMember(dest => dest.Speed, opt => opt.Ignore())
                .ForMember(dest => dest.SecondsRemaining, opt => opt.Ignore());
        }
    }
}
