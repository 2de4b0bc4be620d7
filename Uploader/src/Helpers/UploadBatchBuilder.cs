/*
 * Splits an upload's part numbers into fixed-size batches, builds a FilePart for each part, and
 * then fills in upload slots from the backend. Parts listed in uploadedParts start complete, with
 * full progress and their stored ETag, and the rest start empty. Every batch is created pending,
 * so the backend is asked for slot info for all batches concurrently. Only incomplete parts take
 * the returned URL, offsets and size. The method returns only after every backend call finishes.
 */
using Uploader.Models;
using Uploader.Services;
using Uploader.Services.Models;

namespace Uploader.Helpers;

internal class UploadBatchBuilder
{
    private readonly IUploadBackend _backend;

    public UploadBatchBuilder(IUploadBackend backend)
    {
        _backend = backend;
    }

    /// <summary>
    /// Builds batches for all parts; parts found in <paramref name="uploadedParts"/> are marked as complete.
    /// Every generated batch is pending and requests its part upload info from the backend
    /// before it is returned.
    /// </summary>
    public async Task<List<FilePartBatch>> BuildFilePartBatchesAsync(
        int partCount,
        string ciAssetId,
        long partSize,
        long fileSize,
        int batchSize,
        IReadOnlyDictionary<int, CompletedUploadPart>? uploadedParts = null,
        CancellationToken cancellationToken = default)
    {
        // Holds every part number from 1 to partCount, uploaded or not. Example: partCount 7 with
        // batchSize 3 groups into [1,2,3], [4,5,6] and [7]; a batchSize of 0 throws
        // DivideByZeroException in the grouping.
        var missingPartNumbers = Enumerable.Range(1, partCount).ToList();

        var missingBatches = missingPartNumbers
            .Select((x, i) => new { Index = i, Value = x })
            .GroupBy(x => x.Index / batchSize)
            .Select(x => x.Select(v => v.Value).ToList())
            .ToList();

        // The batch number is the first part number in the batch.
        var filePartBatches = missingBatches.Select(x =>
        {
            // In the example above, the batch numbers are 1, 4 and 7.
            var batchNumber = x.First();

            var batchParts = x.Select(p =>
            {
                var isUploaded = uploadedParts?.ContainsKey(p) ?? false;
                // Every part gets partSize except the last, which gets the remainder of the file.
                var partSizeForPart = FilePartHelper.CalculatePartSize(partSize, fileSize, p, partCount);

                return new FilePart
                {
                    PartNumber = p,

                    IsComplete = isUploaded,
                    IsReportedAsComplete = isUploaded,
                    Progress = isUploaded ? 100 : 0,
                    Size = partSizeForPart,
                    UploadedBytes = isUploaded ? partSizeForPart : 0,

                    BatchNumber = batchNumber,
                    ETag = uploadedParts?.GetValueOrDefault(p)?.ETag
                };
            }).ToList();

            // Every batch is built with isPending true, so the filter below keeps all of them.
            return new FilePartBatch(batchNumber, batchParts, true);
        }).ToList();

        var pendingBatches = filePartBatches.Where(b => b.IsPending).ToList();

        var batchUrlTasks = pendingBatches.Select(async batch =>
        {
            var request = new GetBatchUploadUrlsRequest
            {
                PartNumbers = batch.PartNumbers.ToList()
            };

            // The request lists all part numbers in the batch, including completed ones; the
            // response is matched back to parts by part number.
            var response = await _backend.GetBatchUploadUrlsAsync(ciAssetId, request, cancellationToken);
            if (response == null)
            {
                throw new Exception("Failed to get batch upload URLs");
            }

            foreach (var localPart in batch.Parts)
            {
                // Completed parts keep their local values. The others take the server's slot data,
                // and their Size is replaced by the server's value.
                if (!localPart.IsComplete)
                {
                    var serverPart = response.Parts.FirstOrDefault(p => p.PartNumber == localPart.PartNumber);
                    if (serverPart == null)
                    {
                        throw new Exception($"Failed to get batch upload URL for part {localPart.PartNumber}");
                    }

                    localPart.UploadUrl = serverPart.UploadUrl;
                    localPart.StartOffset = serverPart.StartOffset;
                    localPart.EndOffset = serverPart.EndOffset;
                    localPart.IsComplete = false;
                    localPart.Size = serverPart.Size;
                }
            }
        });

        // All batch requests run concurrently; if any one throws, WhenAll rethrows and no batches
        // are returned.
        await Task.WhenAll(batchUrlTasks);
        return filePartBatches;
    }
}
