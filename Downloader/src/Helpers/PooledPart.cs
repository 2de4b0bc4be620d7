using System.Buffers;

namespace Downloader.Helpers;

/// <summary>
/// A downloaded part's payload held in a rented <see cref="IMemoryOwner{T}"/> rather than a
/// plain <see cref="Memory{T}"/>. The owner must be disposed once the part has been used;
/// <see cref="DisposeAsync"/> disposes the owner.
/// </summary>
internal readonly struct PooledPart : IAsyncDisposable
{
    public PooledPart(IMemoryOwner<byte> owner, int length)
    {
        Owner = owner;
        Length = length;
    }

    public IMemoryOwner<byte> Owner { get; }
    public int Length { get; }
    /// <summary>
    /// The rented buffer can be longer than Length; only the first Length bytes are data.
    /// </summary>
    public ReadOnlyMemory<byte> Data => Owner.Memory[..Length];

    /// <summary>
    /// Disposing twice disposes the owner twice; as a struct, copies share one owner.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Owner.Dispose();
        return ValueTask.CompletedTask;
    }
}
