/*
 * Runs one file download from size probe to finished file. RunAsync learns the size, plans the
 * missing parts, opens the writer and queues one pool task per part. DownloadPartAsync fetches
 * each part into a rented buffer under a retry pipeline and hands it to the writer. Three linked
 * token sources keep pause apart from cancel, and the catch filters turn the outcome into Status
 * and an exception type. A timer loop raises progress every 500 ms, and one last report follows
 * the writer's disposal.
 */
using System.Buffers;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using Common;
using Common.Http;
using Downloader.Exceptions;
using Downloader.Helpers;
using Downloader.Models;
using Downloader.Services;
using Microsoft.Extensions.Logging;
using Polly.Registry;

namespace Downloader;

/// <summary>
/// Downloads one file in parts of ChunkSize: each part is a ranged GET run in the shared part pool,
/// throttled by the shared bandwidth and written at its offset by a DownloadFileWriter. The written
/// parts are reported with the progress; they are the list a later ResumeAsync skips.
/// </summary>
internal class Download(
    HttpClient httpClient,
    ITaskPool taskPool,
    IBandwidth globalBandwidth,
    ResiliencePipelineProvider<string> retryProvider,
    IDownloadOptimizerBandit optimizerBandit,
    long maxMemoryBufferSize,
    IMemoryBudget memoryBudget,
    ILogger<CiDownloader> logger) : IDownload
{
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan ReadIdleTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Measures only this download for BytesPerSecond and the average, while globalBandwidth is the
    /// meter that the throttling wait is read from.
    /// </summary>
    private readonly Bandwidth _localBandwidth = new();
    /// <summary>
    /// These sources let Pause and CancelAsync stop a run without access to the caller's tokens;
    /// RunAsync links each of them with the matching caller token.
    /// </summary>
    private readonly CancellationTokenSource _pauseSource = new();
    private readonly CancellationTokenSource _cancelSource = new();
    private FileProgressTracker? _tracker;
    private DownloadFileWriter? _writer;
    private string? _downloadId;

    public string DownloadId
    {
        // When no id was assigned, one is created on first read and kept, so every later read and
        // the pool batch key agree.
        get => _downloadId ??= Guid.NewGuid().ToString();
        set => _downloadId = value;
    }

    public string Address { get; set; }
    public string FolderPath { get; set; }
    public long ChunkSize { get; set; }
    public string FileName { get; set; }
    public long BufferBlockSize { get; set; }
    public bool OverrideExistingFile { get; set; }
    public long? FileSize { get; set; }
    public long BytesPerSecond => _localBandwidth.Speed;
    /// <summary>
    /// A zero-byte file shows 100 once the tracker exists; before RunAsync creates the tracker,
    /// progress is 0.
    /// </summary>
    public float Progress => _tracker == null ? 0 : FileSize == 0 ? 100 : _tracker.Progress;
    public long DownloadedBytes => _tracker?.TransferredSize ?? 0;
    public long AverageBytesPerSecond => _localBandwidth.AverageSpeed;
    public DownloadStatus Status { get; set; } = DownloadStatus.NotStarted;

    public event EventHandler<DownloadProgressEventArgs> DownloadProgress;
    public event EventHandler<FileCreatedEventArgs> FileCreated;

    public Task StartAsync(CancellationToken pauseToken, CancellationToken cancelToken)
        => RunAsync([], resume: false, pauseToken, cancelToken);

    public Task ResumeAsync(List<int> completedParts, CancellationToken pauseToken, CancellationToken cancelToken)
        => RunAsync(completedParts ?? [], resume: true, pauseToken, cancelToken);

    public void Pause() => _pauseSource.Cancel();

    public Task CancelAsync() => _cancelSource.CancelAsync();

    private async Task RunAsync(List<int> completedParts, bool resume, CancellationToken pauseToken, CancellationToken cancelToken)
    {
        using var pause = CancellationTokenSource.CreateLinkedTokenSource(pauseToken, _pauseSource.Token);
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(cancelToken, _cancelSource.Token);
        // Also cancelled when a part fails, so sibling parts waiting on the writer stop too.
        using var parts = CancellationTokenSource.CreateLinkedTokenSource(pause.Token, cancel.Token);
        var filePath = Path.Combine(FolderPath ?? string.Empty, FileName);
        Status = DownloadStatus.InProgress;
        Task? progressLoop = null;
        try
        {
            // A size given up front skips the probe. The probe runs on parts.Token, so a pause or
            // cancel during it still reaches the matching catch filter.
            FileSize ??= await GetFileSizeAsync(parts.Token);
            var size = FileSize.Value;
            // Ceiling division: a 10 MB file in 4 MB parts gives (10 + 4 - 1) / 4 = 3 parts, and
            // an empty file gives 0.
            var totalParts = (int)((size + ChunkSize - 1) / ChunkSize);
            // A resume goes on in the file on disk; without it, no part counts as written.
            resume = resume && File.Exists(filePath);
            // Numbers outside 1..totalParts are dropped and duplicates collapse, so the list can
            // only skip parts that exist in this plan.
            var written = resume ? completedParts.Where(number => number >= 1 && number <= totalParts).ToHashSet() : [];
            _tracker = new FileProgressTracker(totalParts, ChunkSize, written.Count);
            // The last argument is maxMemoryBufferSize divided by the part size and clamped to
            // 1..256: 64 MB over 4 MB parts gives 16. Math.Max keeps a zero ChunkSize from
            // dividing by zero here.
            _writer = new DownloadFileWriter(filePath, size, totalParts, [.. written], retryProvider, memoryBudget,
                parts.Token, logger, (int)Math.Clamp(maxMemoryBufferSize / Math.Max(ChunkSize, 1), 1, 256));
            // Because resume was narrowed above, the file is reopened only when resuming onto a
            // file that exists.
            _writer.Initialize(OverrideExistingFile, openExistingFile: resume);
            FileCreated?.Invoke(this, new FileCreatedEventArgs { FilePath = filePath, FileName = FileName, FileSize = size });
            progressLoop = ReportProgressAsync(parts.Token);

            // The last part is cut at the file end: in a 10 MB file with 4 MB parts, part 3 covers
            // bytes 8 MB to 10 MB - 1, so its size is 2 MB.
            var tasks = Enumerable.Range(1, totalParts)
                .Where(number => !written.Contains(number))
                .Select(number => new FilePart
                {
                    PartNumber = number,
                    Start = (number - 1) * ChunkSize,
                    End = Math.Min(number * ChunkSize, size) - 1
                })
                .Select(part => new TaskPoolTask(() => DownloadPartAsync(part, parts.Token), parts.Token))
                .ToList();
            // When every part is already written, or the file is empty, the pool is skipped and
            // the writer is finalized straight away.
            if (tasks.Count > 0)
            {
                // The batch is keyed by DownloadId, the same key that RemoveBatch in finally uses
                // to clear it.
                await taskPool.AddTasks(DownloadId, tasks, parts.Token).Task;
            }

            await _writer.FinalizeAsync(parts.Token);
            Status = DownloadStatus.Completed;
        }
        catch (Exception) when (cancel.IsCancellationRequested)
        {
            // The cancel filter comes first, so a run that is both paused and canceled ends as
            // Canceled.
            Status = DownloadStatus.Canceled;
            throw new DownloadCancelledException($"Download {DownloadId} was canceled.");
        }
        catch (Exception) when (pause.IsCancellationRequested)
        {
            Status = DownloadStatus.Paused;
            throw new DownloadPausedException($"Download {DownloadId} was paused.");
        }
        catch (Exception ex)
        {
            Status = DownloadStatus.Failed;
            logger.LogError(ex, "Download {DownloadId} of {Path} failed.", DownloadId, filePath);
            // A single failure wrapped in an AggregateException is unwrapped, and
            // ExceptionDispatchInfo rethrows it with its original stack trace.
            var inner = ex is AggregateException { InnerExceptions.Count: 1 } aggregate ? aggregate.InnerException! : ex;
            ExceptionDispatchInfo.Throw(inner);
        }
        finally
        {
            // Cancelling parts stops the progress loop and any part still running before the batch
            // leaves the pool.
            await parts.CancelAsync();
            taskPool.RemoveBatch(DownloadId);
            // If the writer was never created, for instance because the size probe failed, no
            // final progress report is raised.
            if (_writer != null)
            {
                // Closes the file and keeps it; the parts written so far are reported last.
                await _writer.DisposeAsync();
                // The loop is awaited before the final report, so the two never raise
                // DownloadProgress at the same time.
                await (progressLoop ?? Task.CompletedTask);
                RaiseProgress();
            }
        }
    }

    private async Task<long> GetFileSizeAsync(CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Address);
        // Asks for byte 0 only. The size is taken from Content-Range, or from Content-Length when
        // the server ignores the range, and only the headers are read.
        request.Headers.Range = new RangeHeaderValue(0, 0);
        using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            // An empty file has no byte 0.
            return 0;
        }

        response.EnsureSuccessStatusCode();
        return response.Content.Headers.ContentRange?.Length ?? response.Content.Headers.ContentLength
            ?? throw new CiDownloaderException($"The size of {FileName} could not be read.");
    }

    private async Task DownloadPartAsync(FilePart part, CancellationToken cancellationToken)
    {
        // The whole part is read into one buffer of this length, so ChunkSize must fit in an int.
        var length = (int)part.Size;
        await retryProvider.GetPipeline("download-part-retry").ExecuteAsync(async token =>
        {
            // Each retry attempt rents a fresh buffer and sends a fresh request. The finally block
            // returns the buffer unless the writer took it.
            var owner = MemoryPool<byte>.Shared.Rent(length);
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, Address);
                request.Headers.Range = new RangeHeaderValue(part.Start, part.End);
                using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                response.EnsureSuccessStatusCode();
                // A plain 200 reply is accepted only when this part spans the whole file.
                // Otherwise a server that ignored the range would have its full body treated as
                // this part.
                if (response.StatusCode != HttpStatusCode.PartialContent && length != FileSize)
                {
                    throw new CiDownloaderException($"The server ignored the range of part {part.PartNumber}.");
                }

                await using var body = await response.Content.ReadAsStreamAsync(token);
                var read = 0;
                while (read < length)
                {
                    // Each read asks for at most BufferBlockSize bytes, so meters, progress and
                    // throttling update once per block.
                    var count = await ReadWithIdleTimeoutAsync(body,
                        owner.Memory.Slice(read, (int)Math.Min(BufferBlockSize, length - read)), token);
                    if (count == 0)
                    {
                        // A body that ends early leaves read short of length, and the check below
                        // turns that into an IOException for the retry pipeline.
                        break;
                    }

                    read += count;
                    globalBandwidth.RecordTransferredBytes(count);
                    _localBandwidth.RecordTransferredBytes(count);
                    _tracker!.AddReceivedBytes(count);
                    // After every block the optimizer gets the current global speed paired with
                    // the number of running pool tasks.
                    optimizerBandit.RecordSample(globalBandwidth.Speed, taskPool.RunningTasks);
                    // The wait comes from globalBandwidth, so every part that records into it is
                    // paced by the same booked time.
                    var delay = globalBandwidth.PopSpeedRetrieveTime();
                    if (delay > 0)
                    {
                        await Task.Delay(delay, token);
                    }
                }

                if (read != length)
                {
                    throw new IOException($"Part {part.PartNumber} ended after {read} of {length} bytes.");
                }

                await _writer!.AddPartToWriteAsync(new FilePartData
                {
                    PartNumber = part.PartNumber,
                    Start = part.Start,
                    End = part.End,
                    Size = part.Size,
                    Length = length,
                    Owner = owner
                }, token);
                // The writer owns the buffer from here on.
                owner = null;
            }
            finally
            {
                owner?.Dispose();
            }
        }, cancellationToken);
        // A part counts as completed only after an attempt has handed it to the writer. Bytes from
        // failed attempts were already added as received.
        _tracker!.AddCompletedPart(part);
    }

    private static async Task<int> ReadWithIdleTimeoutAsync(Stream body, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        // Each read gets its own 30-second timer linked to the caller's token. When the timer
        // fires but the caller's token has not, the stall becomes HttpBufferIoIdleException
        // instead of a cancellation.
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        idle.CancelAfter(ReadIdleTimeout);
        try
        {
            return await body.ReadAsync(buffer, idle.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new HttpBufferIoIdleException();
        }
    }

    private async Task ReportProgressAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(ProgressInterval);
        try
        {
            // Once the token is cancelled, WaitForNextTickAsync throws, and the empty catch ends
            // the loop quietly.
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                RaiseProgress();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void RaiseProgress()
    {
        // DownloadedParts is filled from FlushWrittenParts on every report, including the last one
        // after the writer is disposed.
        DownloadProgress?.Invoke(this, new DownloadProgressEventArgs
        {
            Progress = Progress,
            BytesPerSecond = BytesPerSecond,
            AverageBytesPerSecond = AverageBytesPerSecond,
            ActiveConnections = taskPool.RunningTasks,
            TargetConnections = taskPool.TargetRunningTasks,
            DownloadedBytes = DownloadedBytes,
            ReceivedBytes = _tracker?.ReceivedBytes ?? 0,
            DownloadedParts = _writer?.FlushWrittenParts().ToList() ?? []
        });
    }
}
