/*
 * Picks a connection count from recorded speed samples, within an optional speed limit.
 */
namespace Downloader.Services;

internal interface IDownloadOptimizerBandit
{
    int GetBestArm(int currentConnections);

    void SetSpeedLimit(long speedLimit);

    void RecordSample(float uploadSpeed, int connectionCount);

    float Epsilon { get; }
}
