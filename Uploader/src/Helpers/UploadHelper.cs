/*
 * Uploads one region of a file as the body of an HTTP PUT and returns the ETag the server sends
 * back. FileSegmentContent does the streaming: it reads the region chunk by chunk from a shared
 * file handle at explicit offsets and puts a time limit on each write. It also records each chunk
 * with the shared IBandwidth, waits out any throttling delay that instance asks for, and reports
 * progress after every chunk. UploadProgressTracker keeps totals across concurrent part uploads
 * and buffers completed parts under a lock until a caller flushes them.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Common.Http;
using Microsoft.Win32.SafeHandles;

namespace Uploader.Helpers
{
    class UploadHelper
    {
        private readonly IBandwidth _globalBandwidth;
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Longest a single write to the request stream may go without finishing before the part
        /// counts as stalled. It is passed to every FileSegmentContent this helper creates.
        /// </summary>
        internal TimeSpan WriteIdleTimeout { get; init; } = TimeSpan.FromSeconds(30);
        
        public UploadHelper(IBandwidth globalBandwidth, HttpClient httpClient)
        {
            _globalBandwidth = globalBandwidth;
            _httpClient = httpClient;
        }

        /// <summary>
        /// The content, request and response are all disposed when this returns. A non-success
        /// status throws HttpRequestException through EnsureSuccessStatusCode, and a missing ETag
        /// header yields null.
        /// </summary>
        public async Task<string> UploadFilePartAsync(
            string url,
            SafeFileHandle handle,
            long offset,
            long length,
            IProgress<PartUploadProgressInfo> onProgress,
            CancellationToken ct = default)
        {
            int bufferSize = GetOptimalBufferSize();

            using var content = new FileSegmentContent(
                _globalBandwidth,
                handle,
                offset,
                length,
                bufferSize,
                onProgress,
                WriteIdleTimeout,
                ct);

            using var req = new HttpRequestMessage(HttpMethod.Put, url);
            req.Content = content;

            // Try HTTP/2 if available, fallback to HTTP/1.1
            req.Version = HttpVersion.Version20;
            // RequestVersionOrLower lets the handler fall back to HTTP/1.1 when the server cannot
            // negotiate HTTP/2.
            req.VersionPolicy = HttpVersionPolicy.RequestVersionOrLower;

            // Checked before sending so that an already-cancelled token never opens a request.
            ct.ThrowIfCancellationRequested();
            // ResponseHeadersRead completes once the headers arrive, because only the headers are
            // used and the body is never buffered.
            using var res = await _httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            res.EnsureSuccessStatusCode();

            // EntityTagHeaderValue.Tag keeps its surrounding quotes, and Trim removes only
            // whitespace.
            return res.Headers.ETag?.Tag?.Trim();
        }

        private int GetOptimalBufferSize()
        {
            // 125 * 1024 * 1000 = 128,000,000 bytes per second. A speed limit below this picks
            // 8192, anything else picks 512 KiB. FileSegmentContent raises any size below 65536 to
            // 65536, so a 10 MB/s limit ends up with 64 KiB reads.
            var highSpeedThreshold = 125 * 1024 * 1000;

            bool lowApiCallsRate = _globalBandwidth.HasSpeedLimit() && _globalBandwidth.MaxSpeed < highSpeedThreshold;

            return lowApiCallsRate ? 8192 : 1024 * 512;
        }
    }

    /// <summary>
    /// One report is built per chunk written. FileSegmentContent never sets IsFailure.
    /// </summary>
    internal class PartUploadProgressInfo
    {
        public long TotalUploadedBytes { get; set; }
        public long TransferredBytes { get; set; }
        public float Progress { get; set; }
        public DateTime TimeStamp { get; set; }
        public bool IsFailure { get; set; }
    }

    /// <summary>
    /// HttpContent that streams bytes [start, start+length) of an open file handle, reading by
    /// position rather than through the handle's file pointer so several parts can share one handle
    /// at once.
    /// </summary>
    internal sealed class FileSegmentContent : HttpContent
    {
        private readonly IBandwidth _globalBandwidth;
        private readonly SafeFileHandle _handle;
        private readonly long _start;
        private readonly long _length;
        private readonly int _bufferSize;
        private readonly IProgress<PartUploadProgressInfo> _progress;
        private readonly TimeSpan _writeIdleTimeout;
        private readonly CancellationToken _cancellationToken;

        public FileSegmentContent(
            IBandwidth globalBandwidth,
            SafeFileHandle handle,
            long start,
            long length,
            int bufferSize,
            IProgress<PartUploadProgressInfo> progress,
            TimeSpan writeIdleTimeout,
            CancellationToken cancellationToken)
        {
            _globalBandwidth = globalBandwidth ?? throw new ArgumentNullException(nameof(globalBandwidth));
            _handle = handle ?? throw new ArgumentNullException(nameof(handle));
            _start = start;
            _length = length;
            // Floor of 64 KiB, so a smaller requested size is never used.
            _bufferSize = Math.Max(bufferSize, 65536);
            _progress = progress ?? throw new ArgumentNullException(nameof(progress));
            _writeIdleTimeout = writeIdleTimeout;
            _cancellationToken = cancellationToken;

            Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        }

        protected override async Task SerializeToStreamAsync(Stream dest, TransportContext? ctx)
        {
            // Rent may hand back an array larger than requested, and chunk size follows
            // buffer.Length, so chunks can exceed _bufferSize.
            byte[] buffer = ArrayPool<byte>.Shared.Rent(_bufferSize);

            try
            {
                long remaining = _length;
                long position = _start;

                while (remaining > 0)
                {
                    // The cast cannot overflow because the result is never larger than
                    // buffer.Length, which is an int.
                    int toRead = (int)Math.Min(buffer.Length, remaining);

                    int read = await RandomAccess.ReadAsync(_handle, buffer.AsMemory(0, toRead), position, _cancellationToken);

                    // A zero read means end of file, which happens when the file is shorter than
                    // the region; the loop then stops early.
                    if (read <= 0)
                        break;

                    try
                    {
                        await WriteWithIdleTimeoutAsync(dest, buffer.AsMemory(0, read), _writeIdleTimeout, _cancellationToken);
                    }
                    catch (TimeoutException)
                    {
                        // The stall is rethrown as HttpBufferIoIdleException. Caller cancellation
                        // is not caught here and propagates unchanged.
                        throw new HttpBufferIoIdleException(
                            $"Upload part stalled after sending bytes. No data was sent for {_writeIdleTimeout}.");
                    }

                    position += read;
                    remaining -= read;

                    // Bytes are recorded only after they are written. A positive value from
                    // PopSpeedRetrieveTime is then awaited as a pause in milliseconds before the
                    // next chunk, which throttles the upload.
                    _globalBandwidth.RecordTransferredBytes(read);

                    int delayMs = _globalBandwidth.PopSpeedRetrieveTime();
                    if (delayMs > 0)
                        await Task.Delay(TimeSpan.FromMilliseconds(delayMs), _cancellationToken);

                    // Percentage of this part only. For a 10 MiB region, the first 512 KiB chunk
                    // reports 100 * 524288 / 10485760 = 5. A zero length never reaches this line
                    // because the loop does not run.
                    _progress.Report(new PartUploadProgressInfo
                    {
                        TotalUploadedBytes = position - _start,
                        TransferredBytes = read,
                        Progress = (float)((100.0 * (position - _start)) / _length),
                        TimeStamp = DateTime.UtcNow
                    });
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }

        /// <summary>
        /// Always reports the region length, so the request gets a fixed Content-Length and does
        /// not use chunked encoding.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = _length;
            return true;
        }
        
        /// <summary>
        /// A linked source cancels either on the caller's token or after idleTimeout. The exception
        /// filter turns only the timeout case into TimeoutException, so a cancellation by the
        /// caller still surfaces as OperationCanceledException.
        /// </summary>
        private static async ValueTask WriteWithIdleTimeoutAsync(
            Stream dest,
            ReadOnlyMemory<byte> buffer,
            TimeSpan idleTimeout,
            CancellationToken cancellationToken)
        {
            using var idleCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            idleCts.CancelAfter(idleTimeout);

            try
            {
                await dest.WriteAsync(buffer, idleCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && idleCts.IsCancellationRequested)
            {
                throw new TimeoutException($"No bytes were sent within {idleTimeout}.");
            }
        }
    }
    
    /// <summary>
    /// Helper to track part upload progresses
    /// </summary>
    class UploadProgressTracker
    {
        /// <summary>
        /// _totalProgress counts completed parts, starting from the parts that were already
        /// complete when the tracker was built.
        /// </summary>
        private int _totalParts;
        private long _completedSize;
        private long _sentBytes;
        private float _totalProgress;
        
        /// <summary>
        /// System.Threading.Lock, held only while the completed-parts buffer is touched. The scope
        /// from EnterScope releases it on dispose.
        /// </summary>
        private readonly Lock _partBufferLock;
        private HashSet<Models.FilePart> _completedPartsBuffer;

        public UploadProgressTracker(int totalParts, IReadOnlyCollection<Models.FilePart> completedParts)
        {
            _totalParts = totalParts;
            // Parts with no Size add 0 here.
            _completedSize = completedParts.Sum(part => part.Size ?? 0);
            _totalProgress = completedParts.Count;
            
            _partBufferLock = new Lock();
            _completedPartsBuffer = new HashSet<Models.FilePart>();
        }

        /// <summary>
        /// Share of completed parts in percent, for example 3 of 12 gives 25.
        /// </summary>
        public float Progress => _totalProgress * 100f / _totalParts;
        public long CompletedSize => _completedSize;
        public long SentBytes => _sentBytes;

        /// <summary>
        /// Size must have a value, otherwise .Value throws InvalidOperationException. Adding a part
        /// that is already in the set stores it once but still increments both counters.
        /// </summary>
        public void AddCompletedPart(Models.FilePart part)
        {
            using var scope = _partBufferLock.EnterScope();
            _completedPartsBuffer.Add(part);
            _totalProgress++;
            _completedSize += part.Size!.Value;
        }
        
        /// <summary>
        /// Swaps in an empty set while holding the lock, so parts added afterwards go to the new
        /// set and the caller gets sole use of the returned one.
        /// </summary>
        public HashSet<Models.FilePart> FlushCompletedParts()
        {
            using var scope = _partBufferLock.EnterScope();
            
            HashSet<Models.FilePart> currentBuffer = _completedPartsBuffer;
            
            _completedPartsBuffer = new HashSet<Models.FilePart>();

            return currentBuffer;
        }

        public void AddSentBytes(long sentBytes)
        {
            // Interlocked because parts report sent bytes concurrently without taking the lock.
            Interlocked.Add(ref _sentBytes, sentBytes);
        }
    }
}
