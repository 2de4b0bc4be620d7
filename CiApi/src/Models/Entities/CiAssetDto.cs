/*
 * Models an asset from the API, with its thumbnails, proxies, folders and workspace, plus status
 * checks built on FileStatus. IsFailed treats the Failed, Virus Detected and Executable Detected
 * statuses as failed. It also treats an asset as failed if it is still Created or Uploading more
 * than 12 hours after CreatedOn. IsInProgress is true only for Created or Uploading statuses that
 * IsFailed does not flag. Both methods throw InvalidOperationException when Status is null or
 * empty. IsFailed also throws for an in-progress asset without CreatedOn, so callers need these
 * fields set.
 */
using CiApi.Models.Common;

namespace CiApi.Models.Entities;

/// <summary>
/// Returned only from CiApiClient
/// </summary>
public class CiAssetDto
{
    public required string Id { get; set; }
    public required string Name { get; set; }
    public long Size { get; set; }
    public DateTime? CreatedOn { get; set; }
    public string? Type { get; set; }
    public string? Format { get; set; }
    public string? Status { get; set; }
    public DateTime? LastActivityOn { get; set; }
    public DateTime? ModifiedOn { get; set; }
    public DateTime? TrashedOn { get; set; }
    public string? Md5Checksum { get; set; }
    public string? ArchiveType { get; set; }
    public string? ArchiveStatus { get; set; }
    public string? ArchiveService { get; set; }
    public DateTime? ArchiveDate { get; set; }
    public DateTime? ArchiveRequestDate { get; set; }
    public string? RestoreStatus { get; set; }
    public DateTime? RestoreRequestDate { get; set; }
    public DateTime? RestoreExpirationDate { get; set; }
    public DateTime? LastRestoreDate { get; set; }
    public bool IsDeleted { get; set; }
    public bool IsTrashed { get; set; }
    public bool IsFavorite { get; set; }
    public bool IsExternal { get; set; }
    public MiniFolder? Folder { get; set; }
    public string? Description { get; set; }
    public double? Runtime { get; set; }
    public MiniWorkspace? Workspace { get; set; }
    public MiniWorkspace? Catalog { get; set; }
    /// <summary>
    /// Thumbnails, Proxies and Folders start as empty collections, so a payload without them leaves
    /// them empty rather than null.
    /// </summary>
    public IEnumerable<ThumbnailInfo> Thumbnails { get; set; } = [];
    public IEnumerable<ProxyInfo> Proxies { get; set; } = [];
    public List<MiniFolder> Folders { get; set; } = [];

    /// <summary>
    /// Determines if the asset is in a failed state.
    /// </summary>
    public bool IsFailed()
    {
        // if Status is Failed, ExecutableDetected or VirusDetected, return true
        if (String.IsNullOrEmpty(Status))
        {
            throw new InvalidOperationException("Cannot determine if asset is failed because Status is null or empty");
        }

        if (FileStatus.IsFailed(Status))
        {
            return true;
        }

        // if status is Created or Uploading, check if CreatedOn is more than 12 hours ago, if so, return true
        if (FileStatus.IsInProgress(Status))
        {
            if (CreatedOn == null)
            {
                throw new InvalidOperationException("Cannot determine if asset is failed because CreatedOn is null for an asset in progress");
            }

            // CreatedOn is non-null here, so the difference is a real TimeSpan. An asset created
            // 13 hours ago gives 13h > 12h and counts as a stuck, failed upload; at 11 hours it
            // falls through to false.
            if (DateTime.UtcNow - CreatedOn > TimeSpan.FromHours(12))
            {
                return true;
            }
        }

        // Waiting, Processing, Complete, Deleted, Limited and any unknown status end here as not
        // failed.
        return false;
    }

    public bool IsInProgress()
    {
        if (string.IsNullOrEmpty(Status))
        {
            throw new InvalidOperationException("Cannot determine if asset is in progress because Status is null or empty");
        }

        // An upload stuck past 12 hours is in progress by status but failed by IsFailed, so it
        // reports false here. IsFailed can still throw when CreatedOn is null.
        return FileStatus.IsInProgress(Status) && !IsFailed();
    }
}

/// <summary>
/// Thumbnail information for an asset
/// </summary>
public class ThumbnailInfo
{
    public required string Type { get; set; }
    public required string Location { get; set; }
    public long Size { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public ThumbnailSourceInfo? Source { get; set; }
    public bool IsExternal { get; set; }
}

/// <summary>
/// Proxy information for an asset
/// </summary>
public class ProxyInfo
{
    public required string Type { get; set; }
    public required string Location { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public long? AudioBitRate { get; set; }
    public long? VideoBitRate { get; set; }
    public long Size { get; set; }
    public bool? IsExternal { get; set; }
    public long? FrameCount { get; set; }
    public string? Name { get; set; }
    public string? Format { get; set; }
}

/// <summary>
/// Source information for a thumbnail
/// </summary>
public class ThumbnailSourceInfo
{
    public required string Id { get; set; }
    public required string Kind { get; set; }
    public DateTime? CreatedOn { get; set; }
}

/// <summary>
/// Values of the asset Status field. VirusDetected and ExecutableDetected contain a space, so
/// comparisons must use these constants. Every check below is an exact, case-sensitive match.
/// </summary>
public static class FileStatus
{
    public const string Created = "Created";
    public const string Uploading = "Uploading";
    public const string Waiting = "Waiting";
    public const string Processing = "Processing";
    public const string VirusDetected = "Virus Detected";
    public const string Complete = "Complete";
    public const string Failed = "Failed";
    public const string Deleted = "Deleted";
    public const string Limited = "Limited";
    public const string ExecutableDetected = "Executable Detected";

    /// <summary>
    /// IsUploading and IsInProgress accept the same two statuses and return the same result.
    /// </summary>
    public static bool IsUploading(string status) => status == Uploading || status == Created;
    
    /// <summary>
    /// Determines if the status represents an in-progress state (Created or Uploading).
    /// </summary>
    public static bool IsInProgress(string status) => status == Created || status == Uploading;

    /// <summary>
    /// The three failure statuses that CiAssetDto.IsFailed checks before its age check.
    /// </summary>
    public static bool IsFailed(string status) => status == Failed || status == VirusDetected || status == ExecutableDetected;
    public static bool IsDeleted(string status) => status == Deleted;
}
