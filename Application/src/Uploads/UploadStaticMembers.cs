using Application.Common.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Concurrent;
using Uploader;

namespace Application.Uploads;

/// <summary>
/// Provides static concurrent dictionaries for tracking running uploads and their associated batch item IDs across the application.
/// <para>
/// Two complementary dictionaries are maintained:
/// <list type="bullet">
///   <item>
///     <description><see cref="RunningUploads"/> — maps an upload session id to its live <c>IUpload</c> instance.</description>
///   </item>
///   <item>
///     <description><see cref="RunningBatchIds"/> — maps an upload session id to the list of batch item IDs currently
///     being uploaded under that session.</description>
///   </item>
/// </list>
/// </para>
/// </summary>
public static class UploadStaticMembers
{
    /// <summary>
    /// Gets the collection of currently running upload instances, keyed by upload id.
    /// </summary>
    /// <value>
    /// A thread-safe dictionary mapping upload id to its <see cref="IUpload"/> instance.
    /// </value>
    public static ConcurrentDictionary<string, IUpload> RunningUploads { get; } = new();

    /// <summary>
    /// Gets the batch item IDs associated with each running upload, keyed by upload id.
    /// </summary>
    /// <value>
    /// A thread-safe dictionary mapping upload id to a list of batch item IDs being uploaded under it.
    /// </value>
    public static ConcurrentDictionary<string, List<long>> RunningBatchIds { get; } = new();
}
