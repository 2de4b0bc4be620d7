/*
 * Defines the read model for a watch folder and the AutoMapper profile that builds it from a
 * WatchFolder entity. Name, path, status, direction and timestamp fields map by matching names.
 * Size, the file, folder, completed and failed counts, and sync status are flattened from the
 * entity's RootDirectory. Speed and SecondsRemaining are excluded from the map, so they hold
 * values only when set afterwards.
 */
using Application.Common.Interfaces;
using Application.Common.Mappings;

using AutoMapper;
using AutoMapper.QueryableExtensions;

using Domain.Entities;
using Domain.Enums;

using MediatR;

using Microsoft.EntityFrameworkCore;

namespace Application.WatchFolders.Queries;

public class WatchFolderDto
{
    public long Id { get; init; }
    public required string Name { get; init; }
    public required string Path { get; init; }

    /// <summary>
    /// Size and the four counts below are copied from the entity's RootDirectory, not from the
    /// watch folder itself.
    /// </summary>
    public long Size { get; init; }
    public long FileCount { get; init; }
    public long FolderCount { get; init; }

    public long CompletedCount { get; init; }
    public long FailedCount { get; init; }

    public WatchFolderStatus Status { get; init; }
    /// <summary>
    /// Unlike Status, which maps by name from the watch folder, SyncStatus is taken from
    /// RootDirectory.SyncStatus.
    /// </summary>
    public WatchFolderSyncStatus SyncStatus { get; init; }
    public WatchFolderDirection Direction { get; init; }

    /// <summary>
    /// CiRootFolderId is the watch folder's own value, while RootDirectoryCiFolderId below comes
    /// from the root directory and is null when there is no root directory.
    /// </summary>
    public string? CiRootFolderId { get; init; }
    public long? RootDirectoryId { get; init; }

    public DateTime CreatedOn { get; init; }
    public DateTime? LastHealthCheckOn { get; init; }
    public DateTime? LastActivityOn { get; init; }

    public bool NeedsRescan { get; init; }

    /// <summary>
    /// These two have public setters and the mapping ignores them, so after mapping they stay at 0
    /// until a caller assigns them.
    /// </summary>
    public long Speed { get; set; }
    public float SecondsRemaining { get; set; }
    public string? RootDirectoryCiFolderId { get; init; }
    
    private class Mapping : Profile
    {
        public Mapping()
        {
            CreateMap<WatchFolder, WatchFolderDto>()
                .ForMember(
                    dest => dest.CiRootFolderId,
                    opt => opt.MapFrom(src => src.CiRootFolderId))
                .ForMember(
                    dest => dest.RootDirectoryId,
                    opt => opt.MapFrom(src => src.RootDirectoryId))
                .ForMember(
                    dest => dest.SyncStatus,
                    opt => opt.MapFrom(src => src.RootDirectory.SyncStatus))
                .ForMember(
                    dest => dest.Size,
                    opt => opt.MapFrom(src => src.RootDirectory.Size))
                .ForMember(
                    dest => dest.FileCount,
                    opt => opt.MapFrom(src => src.RootDirectory.FileCount))
                .ForMember(
                    dest => dest.FolderCount,
                    opt => opt.MapFrom(src => src.RootDirectory.FolderCount))
                .ForMember(
                    dest => dest.CompletedCount,
                    opt => opt.MapFrom(src => src.RootDirectory.CompletedCount))
                .ForMember(
                    dest => dest.FailedCount,
                    opt => opt.MapFrom(src => src.RootDirectory.FailedCount))
                .ForMember(
                    dest => dest.RootDirectoryCiFolderId,
                    opt => opt.MapFrom(src => src.RootDirectory == null ? null : src.RootDirectory.CiFolderId))
                .ForMember(
                    dest => dest.Speed,
                    opt => opt.Ignore())
                .ForMember(
                    dest => dest.SecondsRemaining,
                    opt => opt.Ignore())
                ;
                
        }
    }
}
