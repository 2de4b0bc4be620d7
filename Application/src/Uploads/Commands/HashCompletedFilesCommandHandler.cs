/*
 * Computes local MD5 checksums for the current user's completed asset uploads, but only while none
 * of that user's batch transfers is in progress. Eligible items are hashed concurrently through
 * the checksum service, and the results are saved with one bulk update of the checksum column.
 */
namespace Application.Uploads.Commands;

using EFCore.BulkExtensions;
using Application.Common.Interfaces;
using Application.Services;
using Application.Users;
using Domain.Entities;
using Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;

public class HashCompletedFilesCommandHandler(
    IApplicationDbContext context,
    ICurrentUser user,
    IChecksumService checksumService,
    ILogger<HashCompletedFilesCommandHandler> logger) : IRequestHandler<HashCompletedFilesCommand>

{
    private IApplicationDbContext _context = context;
    private ICurrentUser _user = user;
    private IChecksumService _checksumService = checksumService;
    private ILogger<HashCompletedFilesCommandHandler> _logger = logger;

    public async Task Handle(HashCompletedFilesCommand request, CancellationToken cancellationToken)
    {
        // Any in-progress transfer of this user ends the call with nothing hashed.
        var uploadsInProgress = await _context.BatchTransfers
            .Where(b => b.CreatedById == _user.GetUserId())
            .AnyAsync(b => b.TransferStatus == BatchTransferStatus.InProgress, cancellationToken);

        if (uploadsInProgress)
            return;

        // A blank LocalMd5Checksum marks an item as unhashed, and ordering by CreatedOn makes Take
        // keep the oldest ones; for example, MaxFiles 50 with 120 candidates hashes the 50 oldest.
        var itemsToHash = await _context.BatchItems
            .Where(item => item.CreatedById == _user.GetUserId())
            .Where(item => item.Batch.TransferStatus != BatchTransferStatus.Canceled &&
                           item.Batch.VerificationStatus != VerificationStatus.Failed &&
                           item.Batch.VerificationStatus != VerificationStatus.Verified)
            .Where(item => item.Type == BatchItemType.Asset)
            .Where(item => item.TransferStatus == TransferStatus.Completed)
            .Where(item => string.IsNullOrWhiteSpace(item.LocalMd5Checksum))
            .OrderBy(item => item.CreatedOn)
            .Take(request.MaxFiles)
            .ToListAsync(cancellationToken);

        if (itemsToHash.Count == 0)
            return;

        _logger.LogInformation("Hashing {Count} files", itemsToHash.Count);

        // If any hash throws, WhenAll rethrows and the bulk update is skipped, so no checksum from
        // this call is saved.
        await Task.WhenAll(itemsToHash.Select(async file =>
            {
                var checkSum = await _checksumService.GetMd5ChecksumAsync(file.Path, cancellationToken);
                file.LocalMd5Checksum = checkSum;
            }));

        await _context.BulkUpdateEntitiesAsync(itemsToHash, new BulkConfig
        {
            PropertiesToInclude = new List<string> { "LocalMd5Checksum" }
        }, null, null, cancellationToken);
    }
}
