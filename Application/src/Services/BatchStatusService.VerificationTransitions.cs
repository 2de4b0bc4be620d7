/*
 * Advances the current user's batch transfers through verification states, based on the
 * verification states of their asset items. The first step writes Pending to Verifying directly in
 * the database. The later two steps first select matching batch ids, then update those ids.
 * Batches that reach Verified get completed events, and batches that reach Failed get a failure
 * reason and failed events. The steps share one context and run one after another, so a batch
 * moved by an earlier step is seen in its new state by later steps.
 */
using Microsoft.EntityFrameworkCore;
using Application.Common.Interfaces;
using Application.Users;
using Domain.Entities;
using MediatR;
using Microsoft.Extensions.Logging;
using Application.Common.Extensions;

namespace Application.Services;

public partial class BatchStatusService
{
    /// <summary>
    /// Every step only touches batches created by the current user. The steps run in a fixed order:
    /// Pending to Verifying, then Verified, then Failed; the last two wait until the batch has all
    /// its items (PrepareStatus Ready).
    /// </summary>
    public async Task ProcessBatchStatusTransitionsAsync(
        CancellationToken cancellationToken = default
    )
    {
        // A batch counts as started once any of its asset items is at Verifying or beyond, which
        // depends on the enum's numeric order. This step does not require PrepareStatus Ready.
        // ExecuteUpdateAsync runs as one database statement, bypasses the change tracker and
        // returns the number of affected rows.
        var pendingCount = await context
            .BatchTransfers.Where(batch => batch.CreatedById == user.GetUserId())
            .Where(batch =>
                batch.VerificationStatus == VerificationStatus.Pending
            ) // Pending -> Verifying
            .Where(batch =>
                context
                    .BatchItems.Where(item => item.Type == BatchItemType.Asset)
                    .Where(item => item.BatchId == batch.Id)
                    .Any(item => item.VerificationStatus >= VerificationStatus.Verifying)
            )
            .ExecuteUpdateAsync(
                setters =>
                    setters.SetProperty(
                        batch => batch.VerificationStatus,
                        VerificationStatus.Verifying
                    ),
                cancellationToken
            );

        if (pendingCount > 0)
        {
            logger.LogInformation(
                "🔍 Batch Transition: VerificationStatus Pending -> Verifying for {Count} batches",
                pendingCount
            );
        }

        // All over an empty set is true, so a Ready, Verifying batch with no asset items at all
        // also qualifies here. Ids are fetched first because the same list drives both the update
        // and the events.
        var verifiedIds = await context
            .BatchTransfers.Where(batch => batch.CreatedById == user.GetUserId())
            .Where(batch => batch.PrepareStatus == PrepareStatus.Ready)
            .Where(batch => batch.VerificationStatus == VerificationStatus.Verifying) // Verifying -> Verified
            .Where(batch =>
                context
                    .BatchItems.Where(item => item.Type == BatchItemType.Asset)
                    .Where(item => item.BatchId == batch.Id)
                    .All(item => item.VerificationStatus == VerificationStatus.Verified)
            )
            .Select(batch => batch.Id)
            .ToListAsync(cancellationToken);

        if (verifiedIds.Count > 0)
        {
            logger.LogInformation(
                "✅ Batch Transition: VerificationStatus Verifying -> Verified for {Count} batches",
                verifiedIds.Count
            );
            // The update filters only by the collected ids and does not re-check status, so it
            // updates exactly the batches that were selected.
            await context
                .BatchTransfers.Where(batch => verifiedIds.Contains(batch.Id))
                .ExecuteUpdateAsync(
                    setters =>
                        setters.SetProperty(
                            batch => batch.VerificationStatus,
                            VerificationStatus.Verified
                        ),
                    cancellationToken
                );

            // Events are sent only after the status write has been issued.
            await SendBatchCompletedEventsAsync(verifiedIds.ToHashSet(), cancellationToken);
        }

        // Because the Verified update has already run, batches whose items are all Verified no
        // longer match here. For example, items Verified, Failed (CanRetry false) and Verifying
        // keep the batch in Verifying. Once the third item is Verified, the batch moves to Failed.
        // If every failed item can still retry, the batch stays in Verifying.
        var verificationFailedIds = await context
            .BatchTransfers.Where(batch => batch.CreatedById == user.GetUserId())
            .Where(batch => batch.PrepareStatus == PrepareStatus.Ready)
            .Where(batch =>
                batch.VerificationStatus == VerificationStatus.Verifying
            ) // Verifying -> Failed
            .Where(batch =>
                context
                    .BatchItems.Where(item => item.Type == BatchItemType.Asset)
                    .Where(item => item.BatchId == batch.Id)
                    .All(item =>
                        item.VerificationStatus == VerificationStatus.Verified
                        || item.VerificationStatus == VerificationStatus.Failed
                    )
                && context
                    .BatchItems.Where(item => item.Type == BatchItemType.Asset)
                    .Where(item => item.BatchId == batch.Id)
                    .Any(item =>
                        item.VerificationStatus == VerificationStatus.Failed && !item.CanRetry
                    )
            )
            .Select(batch => batch.Id)
            .ToListAsync(cancellationToken);

        if (verificationFailedIds.Count > 0)
        {
            logger.LogInformation(
                "❌ Batch Transition: VerificationStatus Verifying -> Failed for {Count} batches",
                verificationFailedIds.Count
            );
            await context
                .BatchTransfers.Where(batch => verificationFailedIds.Contains(batch.Id))
                .ExecuteUpdateAsync(
                    setters =>
                        setters.SetProperty(
                            batch => batch.VerificationStatus,
                            VerificationStatus.Failed
                        ),
                    cancellationToken
                );

            // The failure reason is resolved after the status write and before the failed events
            // are sent.
            await ResolveBatchFailureReasonAsync(verificationFailedIds, cancellationToken);
            await SendBatchFailedEventsAsync(verificationFailedIds.ToHashSet(), cancellationToken);
        }
    }
}
