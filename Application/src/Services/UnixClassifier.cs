/*
 * Finds the mount point and file-system type that hold a path on Unix-like systems, and labels
 * that mount as network or local storage. macOS asks the kernel through statfs. Every other
 * platform reaching this code is read as Linux, where /proc/self/mountinfo is scanned for the
 * longest matching mount point. If lookup fails, the result falls back to "/" with Unknown kind
 * and "unknown" type.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;


namespace Application.Services;

internal static class UnixClassifier
{
    // ---------- macOS: statfs ----------
    [StructLayout(LayoutKind.Sequential)]
    private struct Fsid
    {
        /// <summary>
        /// Two 32-bit integers that fill the 8-byte file-system id slot, keeping the following
        /// fields at their native offsets.
        /// </summary>
        public int val0;
        public int val1;
    }

    // Minimal subset of struct statfs on macOS
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct Statfs
    {
        /// <summary>
        /// Marshalling is sequential, so field order and sizes must match the native struct
        /// exactly; reordering or resizing one field shifts every field after it.
        /// </summary>
        public uint f_bsize;
        public int f_iosize;
        public ulong f_blocks;
        public ulong f_bfree;
        public ulong f_bavail;
        public ulong f_files;
        public ulong f_ffree;
        public Fsid f_fsid;
        public uint f_owner;
        public uint f_type;
        public uint f_flags;
        public uint f_fssubtype;

        /// <summary>
        /// ByValTStr turns the fixed inline character buffer into a string that ends at the first
        /// null character.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string f_fstypename;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string f_mntonname;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string f_mntfromname;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public uint[] f_reserved;
    }

    /// <summary>
    /// statfs returns 0 on success. SetLastError keeps errno readable through
    /// Marshal.GetLastWin32Error, although the callers here only test for zero.
    /// </summary>
    [DllImport("libSystem.dylib", SetLastError = true)]
    private static extern int statfs(string path, out Statfs buf);

    public static FileLocationInfo ClassifyUnix(string rawPath)
    {
        // Mount matching compares absolute prefixes, so relative paths are resolved first.
        var full = Path.GetFullPath(rawPath);

        if (OperatingSystem.IsMacOS())
        {
            if (MacTryStatFs(full, out var mount, out var fsType))
                return new FileLocationInfo(mount, FsTypeToKind(fsType), fsType);
            return new FileLocationInfo("/", StorageKind.Unknown, "unknown");
        }
        else
        {
            // Linux: find the longest matching mount in /proc/self/mountinfo
            if (LinuxTryResolveMount(full, out var mount, out var fsType))
                return new FileLocationInfo(mount, FsTypeToKind(fsType), fsType);
            return new FileLocationInfo("/", StorageKind.Unknown, "unknown");
        }
    }

    /// <summary>
    /// Only the names listed below map to Network; every other type, such as "ext4", "apfs" or
    /// "tmpfs", maps to Local. The fuse entries match by prefix, so "fuse.sshfs" and anything
    /// longer that starts with it also count as network.
    /// </summary>
    private static StorageKind FsTypeToKind(string fsType)
    {
        // Disk-based FS (ext4/xfs/btrfs/apfs/zfs) → Local
        // Network FS (smbfs, cifs, nfs{,4}, fuse.sshfs, fuse.rclone, webdav) → Network
        if (fsType.Equals("smbfs", StringComparison.OrdinalIgnoreCase)
            || fsType.Equals("cifs", StringComparison.OrdinalIgnoreCase)
            || fsType.Equals("nfs", StringComparison.OrdinalIgnoreCase)
            || fsType.Equals("nfs4", StringComparison.OrdinalIgnoreCase)
            || fsType.StartsWith("fuse.sshfs", StringComparison.OrdinalIgnoreCase)
            || fsType.StartsWith("fuse.rclone", StringComparison.OrdinalIgnoreCase)
            || fsType.Equals("webdav", StringComparison.OrdinalIgnoreCase)
            || fsType.Equals("afpfs", StringComparison.OrdinalIgnoreCase))
        {
            return StorageKind.Network;
        }
        return StorageKind.Local;
    }

    // ---------- macOS helpers ----------
    private static bool MacTryStatFs(string path, out string mountPoint, out string fsType)
    {
        // A non-zero result, for example on a path that does not exist, returns false with the "/"
        // and "unknown" defaults.
        if (statfs(path, out var s) == 0)
        {
            mountPoint = s.f_mntonname;
            fsType = s.f_fstypename;
            return true;
        }
        mountPoint = "/";
        fsType = "unknown";
        return false;
    }

    // ---------- Linux helpers ----------
    private static bool LinuxTryResolveMount(string path, out string mountPoint, out string fsType)
    {
        mountPoint = "/";
        fsType = "unknown";

        try
        {
            // Parse /proc/self/mountinfo
            // Format reference: https://man7.org/linux/man-pages/man5/proc.5.html (mountinfo)
            //   1:ID 2:parent 3:major:minor 4:root 5:mount point 6:options 7:optional fields... 8:- 9:fstype 10:source 11:super options
            var lines = File.ReadAllLines("/proc/self/mountinfo");
            // Holds the length of the longest matching mount point seen so far; zero means no line
            // matched.
            var bestLen = 0;
            foreach (var line in lines)
            {
                // Split around the " - "
                var dashIdx = line.IndexOf(" - ");
                if (dashIdx < 0) continue;

                var left = line.Substring(0, dashIdx).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var right = line.Substring(dashIdx + 3).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Lines with too few fields are skipped rather than indexed.
                if (left.Length < 5 || right.Length < 1) continue;

                var mp = left[4];
                var fst = right[0];

                // Longest-prefix match on mountpoint only
                if (path.StartsWith(mp.TrimEnd('/') + "/", StringComparison.Ordinal)
                    || path.Equals(mp, StringComparison.Ordinal))
                {
                    var len = mp.Length;
                    // With a strict comparison, the first of several entries with the same mount
                    // point is kept. Example: for "/mnt/nas/a" with "/" (ext4) and "/mnt/nas"
                    // (cifs), the result is "/mnt/nas" with "cifs".
                    if (len > bestLen)
                    {
                        bestLen = len;
                        mountPoint = mp;
                        fsType = fst;
                    }
                }
            }
            return bestLen > 0;
        }
        catch
        {
            // Any read or parse failure returns false, leaving the "/" and "unknown" defaults.
            return false;
        }
    }
}
