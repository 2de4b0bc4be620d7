/*
 * Asynchronously reserves and releases bytes against a budget bounded by MaxBytes.
 */
namespace Downloader.Services;

public interface IMemoryBudget
{
    long MaxBytes { get; }
    Task AcquireAsync(long bytes, CancellationToken ct);
    void Release(long bytes);
}
