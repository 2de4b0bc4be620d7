/*
 * Classifies a Windows path by its root. UNC paths become Network with a \\server\share\ root.
 * Other paths have their drive root passed to GetDriveTypeW, and the returned code becomes a
 * storage kind with a descriptive type label. Extended (\\?\) and device (\\.\) prefixes are
 * stripped from the root before the query.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Application.Services;

internal static class WindowsClassifier
{
    /// <summary>
    /// Return codes of the Win32 GetDriveTypeW function.
    /// </summary>
    private const int DRIVE_UNKNOWN = 0;
    private const int DRIVE_NO_ROOT_DIR = 1;
    private const int DRIVE_REMOVABLE = 2;
    private const int DRIVE_FIXED = 3;
    private const int DRIVE_REMOTE = 4;
    private const int DRIVE_CDROM = 5;
    private const int DRIVE_RAMDISK = 6;

    /// <summary>
    /// The W entry point takes UTF-16 strings, which matches CharSet.Unicode, and it expects a root
    /// path such as "C:\" with a trailing backslash.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetDriveTypeW(string lpRootPathName);

    public static FileLocationInfo ClassifyWindows(string rawPath)
    {
        // Normalize separators and resolve to absolute, canonical path
        var full = Path.GetFullPath(rawPath);

        // 1) UNC: \\server\share\...
        if (full.StartsWith(@"\\", StringComparison.Ordinal)
            && !full.StartsWith(@"\\?\", StringComparison.Ordinal)
            && !full.StartsWith(@"\\.\", StringComparison.Ordinal))
        {
            // e.g. \\server\share\path
            var root = GetUncRoot(full);
            return new FileLocationInfo(
                MonitoringRoot: root,
                Kind: StorageKind.Network,
                FsType: "UNC"
            );
        }

        // 2) Drive root, e.g. C:\ or \\?\Volume{guid}\
        var driveRoot = Path.GetPathRoot(full);
        
        // Handle extended and device path formats (\\?\... or \\.\...)
        if (driveRoot.StartsWith(@"\\?\", StringComparison.Ordinal)
            || driveRoot.StartsWith(@"\\.\", StringComparison.Ordinal))
        {
            // Both prefixes are four characters long, e.g. "\\?\C:\" becomes "C:\".
            driveRoot = driveRoot.Substring(4); // Remove \\?\ or \\.\ prefix
        }

        var type = GetDriveTypeW(driveRoot);
        
        // Codes without their own arm, such as unknown, no-root or RAM disk, give
        // StorageKind.Unknown.
        return type switch
        {
            DRIVE_REMOTE => new FileLocationInfo(
                MonitoringRoot: driveRoot,
                Kind: StorageKind.Network,
                FsType: "SMB/WebDAV (remote)"
            ),
            DRIVE_REMOVABLE => new FileLocationInfo(
                MonitoringRoot: driveRoot,
                Kind: StorageKind.Removable,
                FsType: "Removable"
            ),
            DRIVE_CDROM => new FileLocationInfo(
                        MonitoringRoot: driveRoot,
                        Kind: StorageKind.Optical,
                        FsType: "CD/DVD"
                    ),
            DRIVE_FIXED => new FileLocationInfo(
                MonitoringRoot: driveRoot,
                Kind: StorageKind.Local,
                FsType: "NTFS/ReFS/FAT (fixed)"
            ),
            _ => new FileLocationInfo(
                MonitoringRoot: driveRoot,
                Kind: StorageKind.Unknown,
                FsType: "Unknown"
            ),
        };
    }

    private static string GetUncRoot(string unc)
    {
        // unc: \\server\share\dir\...
        var parts = unc.TrimStart('\\').Split('\\');
        if (parts.Length >= 2)
            return $@"\\{parts[0]}\{parts[1]}\";
        return unc;
    }
}
