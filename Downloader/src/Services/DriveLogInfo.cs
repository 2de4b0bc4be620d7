/*
 * Copies a DriveInfo's name, readiness, type and space figures once at construction, then derives
 * used space and percentages from those copies.
 */
namespace Downloader.Services;

internal class DriveLogInfo(DriveInfo driveInfo)
{
    public string Name { get; set; } = driveInfo.Name;
    public bool IsReady { get; set; } = driveInfo.IsReady;
    public string DriveType { get; set; } = driveInfo.DriveType.ToString("G");
    public long TotalFreeSpace { get; set; } = driveInfo.TotalFreeSpace;
    public long TotalSize { get; set; } = driveInfo.TotalSize;
    public long AvailableFreeSpace { get; set; } = driveInfo.AvailableFreeSpace;

    public long UsedSpace => TotalSize - AvailableFreeSpace;

    /// <summary>
    /// Returns 0 when TotalSize is zero or negative, to avoid dividing by it; with TotalSize 200
    /// and AvailableFreeSpace 50, this gives 150/200*100 = 75.
    /// </summary>
    public double UsedSpacePercentage =>
        TotalSize <= 0 ? 0 : Math.Round((double)UsedSpace / TotalSize * 100, 2);

    public double AvailableFreeSpacePercentage =>
        TotalSize <= 0 ? 0 : Math.Round((double)AvailableFreeSpace / TotalSize * 100, 2);
}
