/*
 * Request record with a MaxTasks count and optional tracked item ids, answered by a response of
 * batch items and completed parts.
 */
using Domain.Entities;
using Uploader.Models;

namespace Application.Uploads.Commands;

public record QueueUploadAssetsCommand(int MaxTasks, List<long>? TrackedItemIds = null) : IApplicationRequest<QueueUploadAssetsResponse>;

/// <summary>
/// Completed upload parts are grouped into one list for each long item id.
/// </summary>
public record QueueUploadAssetsResponse(List<BatchItem> Items, Dictionary<long, List<CompletedUploadPart>> CompletedPartsByItemId) : IApplicationResponse;
