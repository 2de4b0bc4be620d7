/*
 * Reports current upload speed by reading the keyed bandwidth singleton that DI-built uploaders
 * also feed.
 */
using Common;
using Microsoft.Extensions.DependencyInjection;

namespace Uploader;

public class CiUploaderStatus : ICiUploaderStatus
{
    private IBandwidth _globalBandwidth;
    
    public CiUploaderStatus([FromKeyedServices("CiUploaderBandwidth")] IBandwidth globalBandwidth)
    {
        _globalBandwidth = globalBandwidth;
    }

    public long Speed => _globalBandwidth.Speed;
}
