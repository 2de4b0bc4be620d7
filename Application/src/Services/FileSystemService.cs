/*
 * Wraps file and directory operations behind the injected IFileSystem abstraction. Failures are
 * logged with the path and then rethrown. Directory and file enumeration drops names that look
 * like OS or NAS metadata, and it returns an empty sequence when access is denied. The free-space
 * check resolves the mount that holds a path, asks DriveInfo for its free space and runs under a
 * timeout, so a slow or unreachable drive cannot hold the caller indefinitely.
 */
using Microsoft.Extensions.Logging;
using System.IO.Abstractions;
using System.Security;

namespace Application.Services;

public class FileSystemService : IFileSystemService
{
    private readonly IFileSystem _fileSystem;
    private readonly ILogger<FileSystemService> _logger;

    public FileSystemService(IFileSystem fileSystem, ILogger<FileSystemService> logger)
    {
        _fileSystem = fileSystem;
        _logger = logger;
    }

    private static bool IsSystemFile(string filename)
    {
        var name = Path.GetFileName(filename);
        
        // Hidden files (start with dot)
        if (name.StartsWith('.'))
            return true;
        
        // Windows thumbnails and system files
        if (name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("ehthumbs.db", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("Desktop.ini", StringComparison.OrdinalIgnoreCase))
            return true;
        
        // macOS temporary and resource files
        if (name.EndsWith("~") ||
            name.Equals("__MACOSX", StringComparison.OrdinalIgnoreCase))
            return true;
        
        // Synology thumbnail database
        if (name.EndsWith("@eaDir", StringComparison.OrdinalIgnoreCase))
            return true;
        
        return false;
    }

    public bool FileExists(string path)
    {
        return _fileSystem.File.Exists(path);
    }

    public bool DirectoryExists(string path)
    {
        return _fileSystem.Directory.Exists(path);
    }

    public IDirectoryInfo GetDirectoryInfo(string path)
    {
        try
        {
            // Each catch below logs the path and rethrows the same exception, so callers still see
            // the original exception type and stack.
            return _fileSystem.DirectoryInfo.New(path);
        }
        catch (DirectoryNotFoundException ex)
        {
            _logger.LogError(ex, "Directory not found: {Path}", path);
            throw;
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogError(ex, "Unauthorized to access directory: {Path}", path);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error accessing directory: {Path}", path);
            throw;
        }
    }

    public IFileInfo GetFileInfo(string path)
    {
        try
        {
            return _fileSystem.FileInfo.New(path);
        }
        catch (FileNotFoundException ex)
        {
            _logger.LogError(ex, "File not found: {Path}", path);
            throw;
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogError(ex, "Unauthorized to access file: {Path}", path);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error accessing file: {Path}", path);
            throw;
        }
    }

    public IDirectoryInfo CreateDirectory(string path)
    {
        return _fileSystem.Directory.CreateDirectory(path);
    }

    public IEnumerable<IDirectoryInfo> SafeEnumerateDirectories(IDirectoryInfo directoryInfo)
    {
        // Access problems return an empty sequence so that a tree walk can skip the folder. Any
        // other exception is logged as an error and rethrown.
        try
        {
            // Filter out common system/hidden directories
            return directoryInfo.EnumerateDirectories()
                .Where(d => !IsSystemFile(d.Name));
        }
        catch (SecurityException ex)
        {
            _logger.LogWarning(ex, "Security exception accessing directories in: {Path}", directoryInfo.FullName);
            return Array.Empty<IDirectoryInfo>();
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogWarning(ex, "Unauthorized to access directories in: {Path}", directoryInfo.FullName);
            return Array.Empty<IDirectoryInfo>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error accessing directories in: {Path}", directoryInfo.FullName);
            throw;
        }
    }

    public IEnumerable<IFileInfo> SafeEnumerateFiles(IDirectoryInfo directoryInfo)
    {
        try
        {
            // Filter out system/hidden files
            return directoryInfo.EnumerateFiles()
                .Where(f => !IsSystemFile(f.Name));
        }
        catch (SecurityException ex)
        {
            _logger.LogWarning(ex, "Security exception accessing files in: {Path}", directoryInfo.FullName);
            return Array.Empty<IFileInfo>();
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogWarning(ex, "Unauthorized to access files in: {Path}", directoryInfo.FullName);
            return Array.Empty<IFileInfo>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error accessing files in: {Path}", directoryInfo.FullName);
            throw;
        }
    }

    public IEnumerable<IFileInfo> SafeEnumerateFiles(IDirectoryInfo directoryInfo, string searchPattern, SearchOption searchOption)
    {
        try
        {
            // Filter out system/hidden files
            return directoryInfo.EnumerateFiles(searchPattern, new EnumerationOptions
                {
                    RecurseSubdirectories = searchOption == SearchOption.AllDirectories,
                    MatchType = MatchType.Win32,
                    AttributesToSkip = 0,
                    IgnoreInaccessible = true
                })
                .Where(f => !IsSystemFile(f.Name));
        }
        catch (SecurityException ex)
        {
            _logger.LogWarning(ex, "Security exception accessing files in: {Path}", directoryInfo.FullName);
            return Array.Empty<IFileInfo>();
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogWarning(ex, "Unauthorized to access files in: {Path}", directoryInfo.FullName);
            return Array.Empty<IFileInfo>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error accessing files in: {Path}", directoryInfo.FullName);
            throw;
        }
    }

    public void DeleteFile(string path)
    {
        try
        {
            // A missing file is logged only as a warning, and other failures as errors; every case
            // is rethrown.
            _fileSystem.File.Delete(path);
        }
        catch (FileNotFoundException ex)
        {
            _logger.LogWarning(ex, "File not found when attempting to delete: {Path}", path);
            throw;
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogError(ex, "Unauthorized to delete file: {Path}", path);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting file: {Path}", path);
            throw;
        }
    }

    public void DeleteDirectory(string path)
    {
        try
        {
            // The true argument deletes the directory's files and subdirectories along with it.
            _fileSystem.Directory.Delete(path, true);
        }
        catch (DirectoryNotFoundException ex)
        {
            _logger.LogWarning(ex, "Directory not found when attempting to delete: {Path}", path);
            throw;
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogError(ex, "Unauthorized to delete directory: {Path}", path);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting directory: {Path}", path);
            throw;
        }
    }

    /// <summary>
    /// The token cancels after timeoutMs (default 5000 ms). WaitAsync then gives up waiting even if
    /// the background drive query is still blocked, and that query keeps running unobserved. The
    /// two-argument call binds to the private overload rather than back to this method, because C#
    /// prefers the candidate that needs no default argument.
    /// </summary>
    public async Task<bool> HasSufficientSpaceAsync(string path, long requiredBytes, int timeoutMs = 5000)
    {
        using var cts = new CancellationTokenSource(timeoutMs);

        try
        {
            return await Task.Run(async () => await HasSufficientSpaceAsync(path, requiredBytes), cts.Token)
                .WaitAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            // A timeout surfaces as OperationCanceledException (TaskCanceledException derives from
            // it). It is logged and rethrown, not turned into false.
            _logger.LogWarning("Timeout checking disk space for path: {Path}", path);
            throw;
        }
    }

    private async Task<bool> HasSufficientSpaceAsync(string path, long requiredBytes)
    {
        try
        {
            var driveInfo = await GetDriveInfoAsync(path);
            // A null drive makes the lifted comparison false, so an unresolved or not-ready drive
            // reports insufficient space. Example: with 10 GB free and 2 GB required, the result
            // is true.
            return driveInfo?.AvailableFreeSpace >= requiredBytes;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not determine available space for path: {Path}", path);
            throw;
        }
    }

    private static string GetMountRoot(string fullPath)
    {
        var root = Path.GetPathRoot(fullPath);
        // On Windows, the path root such as "C:\" already names the drive, and a rootless path has
        // nothing to match.
        if (OperatingSystem.IsWindows() || string.IsNullOrEmpty(root))
            return root;

        // Picks the longest mount name that equals the path or prefixes it at a slash boundary.
        // For "/mnt/data/a.jpg" with mounts "/" and "/mnt/data", the result is "/mnt/data", and
        // "/mnt/data2/x" does not match "/mnt/data".
        foreach (var drive in DriveInfo.GetDrives())
        {
            var mount = drive.Name;
            var prefix = mount.EndsWith('/') ? mount : mount + "/";
            if ((fullPath == mount || fullPath.StartsWith(prefix, StringComparison.Ordinal)) && mount.Length > root.Length)
                root = mount;
        }

        return root;
    }

    private async Task<DriveInfo> GetDriveInfoAsync(string path)
    {
        try
        {
            // Relative paths resolve against the current directory before the root is looked up.
            var fullPath = Path.GetFullPath(path);
            var root = GetMountRoot(fullPath);

            if (string.IsNullOrEmpty(root))
            {
                return null;
            }

            var driveInfo = new DriveInfo(root);

            // Network drives can be slow to respond, so we'll verify readiness
            if (!driveInfo.IsReady && driveInfo.DriveType == DriveType.Network)
            {
                // Try once more after a brief delay for network drives that might be spinning up
                Directory.Exists(root);
                // IsReady is checked again below, so a network drive that becomes ready during
                // this delay is returned.
                await Task.Delay(100);
            }

            // A drive that is still not ready yields null, which the caller treats as insufficient
            // space.
            return driveInfo.IsReady ? driveInfo : null;
        }
        catch (ArgumentException)
        {
            throw;
        }
        catch (IOException)
        {
            throw;
        }
        catch (UnauthorizedAccessException)
        {
            throw;
        }
    }
}
