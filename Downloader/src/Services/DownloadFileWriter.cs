using Downloader.Exceptions;
using Downloader.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Polly.Registry;
using System.Buffers;
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace Downloader.Services;

/// <summary>
/// Writes parts to one file from a dedicated writer loop. Each buffered part holds one buffer slot
/// and its Length in memory budget until the writer releases both or the part is dropped.
/// </summary>
internal sealed class DownloadFileWriter(
    string filePath,
    long fileSize,
    int totalParts,
    HashSet<int> writtenPartNumbers,
    ResiliencePipelineProvider<string> retryProvider,
    IMemoryBudget memoryBudget,
    CancellationToken cancellationToken,
    ILogger<CiDownloader> logger, int maxBufferedParts = 256) : IAsyncDisposable
{
    /// <summary>
    /// Notifies the caller when the file has been written and stream has been closed.
    /// </summary>
    public TaskCompletionSource FileWriteCompleteSignal { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private readonly string _filePath = filePath;
    private readonly long _fileSize = fileSize;
    private readonly CancellationToken _cancellationToken = cancellationToken;
    private readonly ResiliencePipelineProvider<string> _retryProvider = retryProvider;
    private readonly ILogger<CiDownloader> _logger = logger;
    private readonly IMemoryBudget _memoryBudget = memoryBudget;
    private FileStream _fileStream;
    /// <summary>
    /// Instead of polling, we wait for notification of newly written parts or completion.
    /// </summary>
    private readonly Channel<int> _notifications = Channel.CreateBounded<int>(new BoundedChannelOptions(maxBufferedParts)
    {
        FullMode = BoundedChannelFullMode.Wait,
        SingleReader = true,
        SingleWriter = false
    });

    private readonly SemaphoreSlim _bufferSlots = new(maxBufferedParts, maxBufferedParts);

    private readonly int _expectedParts = totalParts;
    /// <summary>
    /// Starts from parts already written before this run, so a resumed download reaches
    /// _expectedParts without writing them again.
    /// </summary>
    private int _writtenPartCount = writtenPartNumbers.Count;
    /// <summary>
    /// Maps part number to part data
    /// </summary>
    private readonly ConcurrentDictionary<int, FilePartData> _readyParts = [];
    /// <summary>
    /// Queue of recently written parts that need to be sent to the server as progress updates.
    /// </summary>
    private readonly ConcurrentQueue<DownloadFilePartDto> _writtenPartsQueue = [];
    private DriveInfo _driveInfo = new(Path.GetPathRoot(filePath) ?? throw new InvalidOperationException("Invalid file path"));
    private Task _writerTask;
    /// <summary>
    /// For ordered writing, only writes the next part, then the next, and so forth
    /// </summary>
    private int _nextPartToWrite = GetFirstUnwrittenPart(writtenPartNumbers);

    private readonly HashSet<int> _writtenPartNumbers = writtenPartNumbers;

    public void Initialize(bool overrideExistingFile, bool openExistingFile)
    {
        // Open file stream with required flags
        _fileStream = CreateFileStream(_filePath, _fileSize, overrideExistingFile, openExistingFile);
        // dedicated thread for file writes
        _writerTask = Task.Factory.StartNew(
            () => WriterLoopAsync(_cancellationToken).GetAwaiter().GetResult(),
            _cancellationToken,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Waits first for a buffer slot and then for memory budget, so producers block once
    /// maxBufferedParts parts or the byte budget are in flight. The fault check after each wait
    /// stops a producer from buffering into a writer that has already failed, and gives back the
    /// slot and budget it took; the caller disposes the part when this throws.
    /// </summary>
    public async ValueTask AddPartToWriteAsync(FilePartData part, CancellationToken ct)
    {
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, _cancellationToken);
        var token = linkedCts.Token;

        ThrowIfFaulted();

        await _bufferSlots.WaitAsync(token).ConfigureAwait(false);
        if (FileWriteCompleteSignal.Task.IsFaulted)
        {
            _bufferSlots.Release();
            ThrowIfFaulted();
        }

        await _memoryBudget.AcquireAsync(part.Length, token).ConfigureAwait(false);
        if (FileWriteCompleteSignal.Task.IsFaulted)
        {
            _memoryBudget.Release(part.Length);
            _bufferSlots.Release();
            ThrowIfFaulted();
        }

        bool added = false;
        try
        {
            // A duplicate part number is dropped and its slot and budget are returned at once, so
            // the first copy stays the one that gets written.
            added = _readyParts.TryAdd(part.PartNumber, part);
            if (!added)
            {
                await part.DisposeAsync().ConfigureAwait(false);
                _memoryBudget.Release(part.Length);
                _bufferSlots.Release();
                return;
            }

            // The channel is sized to maxBufferedParts, equal to the slot count, so this TryWrite
            // has room while each slot holder sends one notification. The writer only uses it as a
            // wake-up, because it looks parts up in _readyParts.
            _notifications.Writer.TryWrite(part.PartNumber);

            ThrowIfFaulted();
		}
		catch (Exception ex)
		{
            _logger.LogError(ex, "Error adding part {PartNumber} to write buffer: {Message}", part.PartNumber, ex.Message);

            // Roll back reserved resources
            if (added && _readyParts.TryRemove(part.PartNumber, out var removedPart))
            {
                try
                {
                    await removedPart.DisposeAsync().ConfigureAwait(false);
                    _memoryBudget.Release(part.Length);
                    _bufferSlots.Release();
                }
                catch { /* NOSONAR: exception */ }
            }

            throw;
        }
    }

    /// <summary>
    /// The writer reports failure through the signal, so callers see the writer's exception and not
    /// a later, less clear error.
    /// </summary>
    private void ThrowIfFaulted()
    {
        if (FileWriteCompleteSignal.Task.IsFaulted)
            throw FileWriteCompleteSignal.Task.Exception ?? new Exception("File write failed with an unknown error.");
    }

    /// <summary>
    /// Drains everything queued so far. Each written part is returned by exactly one call, so
    /// progress updates are not sent twice.
    /// </summary>
    public HashSet<DownloadFilePartDto> FlushWrittenParts()
    {
        var parts = new HashSet<DownloadFilePartDto>();
        while (_writtenPartsQueue.TryDequeue(out var part))
        {
            parts.Add(part);
        }
        return parts;
    }

    /// <summary>
    /// The writer's exception is held until the stream is flushed and closed, so a failure still
    /// leaves the file handle released.
    /// </summary>
    public async Task FinalizeAsync(CancellationToken ct)
    {
        Exception? writerException = null;

        try
        {
            await FileWriteCompleteSignal.Task.WaitAsync(ct);
        }
        catch (Exception ex)
        {
            writerException = ex;
        }

        // Completing the channel wakes a writer waiting on ReadAsync. Otherwise it could stay
        // blocked when the signal was set by cancellation.
        _notifications.Writer.TryComplete();

        if (_writerTask is not null)
        {
            try
            {
                await _writerTask.WaitAsync(ct);
            }
            catch (Exception ex)
            {
                writerException ??= ex;
            }
        }

        if (_fileStream is not null)
        {
            try
            {
                await _fileStream.FlushAsync(ct);
            }
            finally
            {
                await _fileStream.DisposeAsync();
                _fileStream = null!;
            }
        }

        if (writerException is not null)
            throw writerException;
    }

    /// <summary>
    /// The stream is disposed without flushing, so data still in the 1 MB write buffer may not
    /// reach the file.
    /// </summary>
    public async Task CancelAsync()
    {
        _notifications.Writer.TryComplete(new OperationCanceledException());
        FileWriteCompleteSignal.TrySetCanceled();

        if (_fileStream is not null)
        {
            await _fileStream.DisposeAsync();
            _fileStream = null!;
        }
    }

    private async Task WriterLoopAsync(CancellationToken ct)
    {
        try
        {
            // Loops by part number, not by count. Once the lowest missing part is written,
            // _nextPartToWrite moves past _expectedParts and the loop ends.
            while (_nextPartToWrite <= _expectedParts)
            {
                if (ct.IsCancellationRequested)
                    ct.ThrowIfCancellationRequested();

                // Find next part to write in order
                FilePartData? part = null;
                // The search for another part only runs when some part is buffered. This keeps the
                // writer busy while an earlier part is still downloading, and Seek places each
                // part at its own offset.
                if (!_readyParts.TryRemove(_nextPartToWrite, out part) && !_readyParts.IsEmpty)
                {
                    // If the expected part is not ready yet, try to find any other ready part that hasn't been written yet
                    for (int i = _nextPartToWrite+1; i <= _expectedParts; i++)
                    {
                        if (!_writtenPartNumbers.Contains(i) && _readyParts.TryRemove(i, out var newPart))
                        {
                            part = newPart;
                            break;
                        }
                    }
                }

                if (part is not null)
                {
                    await WritePartAsync(part, ct)
                        .WaitAsync(ct);

                    _writtenPartNumbers.Add(part.PartNumber);
                    _writtenPartsQueue.Enqueue(new DownloadFilePartDto
                    {
                        PartNumber = part.PartNumber,
                        Start = part.Start,
                        End = part.End,
                    });

                    // The count and _nextPartToWrite change only on this thread, which is the
                    // single reader of the channel.
                    _writtenPartCount++;

                    // Update next expected part number
                    if (part.PartNumber == _nextPartToWrite)
                    {
                        // Skips past parts written earlier out of order. For example, with 3, 4
                        // and 5 done, writing 2 moves the next part to 6.
                        while (_writtenPartNumbers.Contains(_nextPartToWrite))
                        {
                            _nextPartToWrite++;
                        }
                    }

                    // The buffer slot is freed only after the disk write, so the slot count limits
                    // parts that are downloaded but not yet on disk.
                    _bufferSlots.Release();

                    if (_writtenPartCount == _expectedParts)
                    {
                        FileWriteCompleteSignal.TrySetResult();
                    }
                }
                else
                {
                    // No part ready yet — wait until a new notification arrives
                    await _notifications.Reader.ReadAsync(ct);
                }
            }

            // All parts written
            FileWriteCompleteSignal.TrySetResult();
        }
        catch (OperationCanceledException)
        {
            FileWriteCompleteSignal.TrySetCanceled();
        }
        catch (Exception ex)
        {
            FileWriteCompleteSignal.TrySetException(ex);
            throw;
        }
        finally
        {
            // Dispose any remaining parts in the buffers if cancellation or error occurred
            foreach (var kvp in _readyParts)
            {
                try { await kvp.Value.DisposeAsync(); } catch { /* NOSONAR: exception */ }

                _bufferSlots.Release();
                _memoryBudget.Release(kvp.Value.Length);
            }
            _readyParts.Clear();
        }
    }

    /// <summary>
    /// Always releases the part's memory budget and buffer, even when the write fails. The caller
    /// releases the buffer slot.
    /// </summary>
    private async Task WritePartAsync(FilePartData part, CancellationToken ct)
    {
        var retryPipeline = _retryProvider.GetPipeline("download-part-retry");
        ValueTask disposePartTask;
        bool throttleAcquired = false;
        try
        {
            // The throttle is static, so its 20 permits are shared by every writer in the process.
            // Writes from one writer already run one at a time.
            if (_driveInfo.DriveType == DriveType.Removable)
			{
                // throttle the number of concurrent writes for removable storage
                await _removableStorageWriteThrottle.WaitAsync(ct);
                throttleAcquired = true;
            }
            ct.ThrowIfCancellationRequested();

            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Every retry seeks again, so a partly failed write is redone from the part's start
            // offset.
            await retryPipeline.ExecuteAsync(async token =>
			{
				try
				{
                    if (token.IsCancellationRequested)
                        token.ThrowIfCancellationRequested();

                    _fileStream.Seek(part.Start, SeekOrigin.Begin);

                    if (token.IsCancellationRequested)
                        token.ThrowIfCancellationRequested();

                    await _fileStream.WriteAsync(part.Data, token);
				}
				catch (Exception ex)
				{
					_logger.LogError(ex, "Error writing part {PartNumber} to file {Path}: {Message}", part.PartNumber, _fileStream?.Name, ex.Message);
					throw;
				}
            }, ct);
            if (sw.Elapsed.TotalSeconds > 1) // warning if writing a part takes more than 1 second, indicates possible disk or file system issues
            {
                _logger.LogWarning("SLOW WRITE - {Path}: Part {PartNumber} written to disk in {ElapsedMilliseconds} ms.", _fileStream?.Name, part.PartNumber, Math.Round(sw.Elapsed.TotalMilliseconds, 2));
            }
        }
        catch (IOException ex) when (IsDiskFullException(ex))
        {
            throw new DownloadInsufficientStorageException($"Not enough disk space while writing '{_filePath}'.", ex);
        }
        finally
        {
            if (throttleAcquired)
			{
                _removableStorageWriteThrottle.Release();
            }
            _memoryBudget.Release(part.Length);
            disposePartTask = part.DisposeAsync();
            await disposePartTask;
        }
    }

    private static int GetFirstUnwrittenPart(HashSet<int> writtenPartNumbers)
    {
        int partNumber = 1;
        while (writtenPartNumbers.Contains(partNumber))
        {
            partNumber++;
        }
        return partNumber;
    }

    private static FileStream CreateFileStream(string filePath, long fileSize, bool overrideExistingFile, bool openExistingFile)
    {
        try
        {
            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // When resuming (openExistingFile), the existing file is kept and FileMode.Open
            // requires that it exists. Otherwise an existing file is deleted or refused.
            if (!openExistingFile && File.Exists(filePath))
            {
                if (overrideExistingFile)
                {
                    File.Delete(filePath);
                }
                else
                {
                    throw new FileAlreadyExistsException($"File exists: {filePath}");
                }
            }

            var options = new FileStreamOptions
            {
                Mode = openExistingFile ? FileMode.Open : FileMode.Create, 
                Access = FileAccess.Write,
                Share = FileShare.None,
                BufferSize = 1024 * 1024, // buffered writes
                Options = FileOptions.Asynchronous,
            };

            return new FileStream(filePath, options);
        }
        catch (IOException ioe) when (IsDiskFullException(ioe))
        {
            throw new DownloadInsufficientStorageException("Not enough disk space to create the file.", ioe);
        }
    }

    internal static bool IsDiskFullException(IOException ex)
    {
        if (ex is null) return false;

        int hr = ex.HResult;
        // Low word of the HRESULT carries the mapped error code
        int win32 = hr & 0xFFFF;

        bool windowsDiskFullCode =
            hr == unchecked((int)0x80070070) || // ERROR_DISK_FULL HRESULT
            hr == unchecked((int)0x80070027);   // ERROR_HANDLE_DISK_FULL HRESULT

        if (windowsDiskFullCode)
            return true;

        // POSIX ENOSPC (errno 28) and EDQUOT (69 on macOS, 122 on Linux), checked in the low word and the HResult itself, with a message fallback.
        if (win32 == 28 || win32 == 69 || win32 == 122 ||
            hr == 28 || hr == 69 || hr == 122)
            return true;

        var msg = ex.Message;
        if (!string.IsNullOrWhiteSpace(msg))
        {
            // The message check is a last resort for platforms whose HResult does not carry a
            // known code.
            msg = msg.ToLowerInvariant();
            // Windows typical message includes "because the disk was full (os error 112)"
            if (msg.Contains("because the disk was full") ||
                msg.Contains("disk was full") ||
                msg.Contains("disk full") ||
                msg.Contains("not enough space") ||
                msg.Contains("insufficient space") ||
                msg.Contains("no space left") ||
                msg.Contains("enospc") ||
                (msg.Contains("quota") && msg.Contains("exceed")))
            {
                return true;
            }
        }

        return false;
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first completes the channel so the writer loop exits. Waiting for it then
        // lets its finally block release buffers before the semaphore is disposed.
        await CancelAsync();

        if (_writerTask is not null)
        {
            try { await _writerTask; }
            catch { /* NOSONAR: exception */ }
        }

        _bufferSlots.Dispose();
    }

    /// <summary>
    /// Never throws. A failed delete is only logged.
    /// </summary>
    public void TryDeleteFile()
    {
        try
        {
            _logger.LogInformation("Deleting download file {Path}...", _filePath);
            if (File.Exists(_filePath))
                File.Delete(_filePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete file {Path}", _filePath);
        }
    }

    private static readonly SemaphoreSlim _removableStorageWriteThrottle = new(20);
}

/// <summary>
/// Detects low-level exceptions indicating the underlying storage is full.
/// Used to provide clearer diagnostics than the default Win32 (0x80070070) message.
/// </summary>
public static class DownloadExceptionClassifier
{
    public static bool IsDiskFullException(IOException ex) => DownloadFileWriter.IsDiskFullException(ex);
}

/// <summary>
/// Owns a pooled buffer. Data is valid only until DisposeAsync, and Length is the number of bytes
/// counted against the memory budget.
/// </summary>
internal class FilePartData
{
    public int PartNumber { get; set; }
    public long Start { get; set; }
    public long End { get; set; }
    public long Size { get; set; }
    public required int Length { get; init; }
    public required IMemoryOwner<byte> Owner { get; init; }

    // Convenience slice for consumers (don’t keep references after Dispose)
    public ReadOnlyMemory<byte> Data => Owner.Memory[..Length];

    public ValueTask DisposeAsync()
    {
        // Return the buffer to the pool. Don’t touch Data afterwards.
        Owner.Dispose();
        return ValueTask.CompletedTask;
    }
}

public class DownloadInsufficientStorageException : Exception
{
    public DownloadInsufficientStorageException(string message) : base(message) { }

    public DownloadInsufficientStorageException(string message, Exception innerException) : base(message, innerException) { }
}
