/*
 * Classifies the volume behind a path, picking the Windows or Unix classifier based on the current
 * operating system.
 */
namespace Application.Services;

public record FileLocationInfo(string MonitoringRoot, StorageKind Kind, string FsType);

public static class FileLocation
{
    /// <summary>Best-effort classification for the file’s volume.</summary>
    public static FileLocationInfo Classify(string path)
    {
        return OperatingSystem.IsWindows()
            ? WindowsClassifier.ClassifyWindows(path)
            : UnixClassifier.ClassifyUnix(path);
    }
}
