/*
 * Declares the storage kinds a path can be classed as, a file system contract built on
 * System.IO.Abstractions types, and the TransferExecutionResult enum that the upload and download
 * managers return. The contract covers existence checks, info lookups, directory creation,
 * Safe-prefixed enumeration, deletion and a free-space check.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Abstractions;
using Microsoft.Extensions.Logging;

namespace Application.Services;

public enum StorageKind
{
    Local,
    Network,
    Removable,
    Optical,
    Unknown
}

public interface IFileSystemService
{
    bool FileExists(string path);
    bool DirectoryExists(string path);
    IDirectoryInfo GetDirectoryInfo(string path);
    IFileInfo GetFileInfo(string path);
    IDirectoryInfo CreateDirectory(string path);
    IEnumerable<IDirectoryInfo> SafeEnumerateDirectories(IDirectoryInfo directoryInfo);
    IEnumerable<IFileInfo> SafeEnumerateFiles(IDirectoryInfo directoryInfo);
    IEnumerable<IFileInfo> SafeEnumerateFiles(IDirectoryInfo directoryInfo, string searchPattern, SearchOption searchOption);
    void DeleteFile(string path);
    void DeleteDirectory(string path);
    /// <summary>
    /// The free-space check takes its timeout in milliseconds, which is 5000 unless given.
    /// </summary>
    Task<bool> HasSufficientSpaceAsync(string path, long requiredBytes, int timeoutMs = 5000);
}

public enum TransferExecutionResult
{
    Completed,
    PausedOrCanceled,
    Failed,
    Requeued
}
