/*
 * Partial settings change: a null property keeps the current value, since the handler copies only
 * the properties that have values.
 */
namespace Application.Downloads.Handlers;

public class UpdateDownloaderConfigurationRequest : IApplicationRequest
{
    public int? ConcurrentConnections { get; set; }
    public bool? AutoAdjustConnections { get; set; }
    public long? ChunkSize { get; set; }
    public int? BufferBlockSize { get; set; }
    public long? MaxBytesPerSecond { get; set; }
    public long? MaxMemoryBufferSize { get; set; }
    public string Id { get; set; }
}
