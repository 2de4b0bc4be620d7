/*
 * Holds uploader settings: 16 connections by default with auto-adjustment on, a byte-rate cap
 * defaulting to long.MaxValue, and two API base URLs.
 */
using Amazon;

namespace Uploader;

public class UploaderConfiguration
{
    public int ConcurrentConnections { get; set; } = 16;
    public bool AutoAdjustConnections { get; set; } = true;

    public long MaxBytesPerSecond { get; set; } = long.MaxValue;

    public string IoApiBaseUrl { get; set; }
    public string CiApiBaseUrl { get; set; }
}
