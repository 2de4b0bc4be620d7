/*
 * Process-wide concurrent registries keyed by string: one for running downloads, one for lists of
 * batch ids.
 */
using System.Collections.Concurrent;
using Downloader.Models;

namespace Application.Downloads;

public static class DownloadStaticMembers
{
    public static ConcurrentDictionary<string, IDownload> RunningDownloads { get; } = new();
    public static ConcurrentDictionary<string, List<long>> RunningBatchIds { get; } = new();
}
