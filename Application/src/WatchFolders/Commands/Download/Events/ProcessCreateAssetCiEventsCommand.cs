using Application.Common.Interfaces;
using Application.WatchFolders.Helpers;
using Domain.Entities;
using Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.WatchFolders.Commands.Download.Events;

/// <summary>
/// Command to handle an asset which needs to be downloaded to the watched folder.
/// This will create a new <see cref="WatchFile"/> record and save it to the database.
/// </summary>
/// <param name="CreateAssetEvent"></param>
public record ProcessCreateAssetCiEventsCommand(CiEvent CreateAssetEvent) : IRequest;

/// <summary>
/// Handler for processing create asset events.
/// </summary>
public class ProcessCreateAssetCiEventsCommandHandler : IRequestHandler<ProcessCreateAssetCiEventsCommand>
{
	IApplicationDbContext _dbContext;
	private readonly ISender _sender;
	private readonly IFileCollisionHelper _collisionHelper;
	ILogger<ProcessCreateAssetCiEventsCommandHandler> _logger;

	/// <summary>
	/// Initializes a new instance of the <see cref="ProcessCreateAssetCiEventsCommandHandler"/> class.
	/// </summary>
	/// <param name="dbContext"></param>
	public ProcessCreateAssetCiEventsCommandHandler(
		IApplicationDbContext dbContext,
		ISender sender,
		IFileCollisionHelper collisionHelper,
		ILogger<ProcessCreateAssetCiEventsCommandHandler> logger
	)
	{
		_dbContext = dbContext;
		_sender = sender;
		_collisionHelper = collisionHelper;
		_logger = logger;
	}

	/// <inheritdoc/>
	public async Task Handle(ProcessCreateAssetCiEventsCommand request, CancellationToken cancellationToken)
	{
		_logger.LogInformation("Processing upload asset event {CiAssetId}", request.CreateAssetEvent.CiAssetId);

		// Check if asset already exists
		WatchFile? existingAsset = await _dbContext.WatchFiles.AsNoTracking().FirstOrDefaultAsync(asset => asset.CiAssetId == request.CreateAssetEvent.CiAssetId, cancellationToken);
		// A create event for an asset already tracked is skipped rather than added twice, so a
		// repeated event leaves one record per CiAssetId.
		if (existingAsset is not null)
		{
			_logger.LogWarning("Asset {CiAssetId} already exists", request.CreateAssetEvent.CiAssetId);
			return;
		}

		// Get unique file path
		string fileFullName = Path.Combine(request.CreateAssetEvent.WatchDirectory.Path, request.CreateAssetEvent.CiAssetName);
		// Path.Combine returns the asset name alone if it is rooted, and ".." segments can climb
		// out, so the resolved path must stay under the watch directory before any record is made.
		if (!IsPathInsideDirectory(request.CreateAssetEvent.WatchDirectory.Path, fileFullName))
		{
			_logger.LogWarning("Asset {CiAssetId} has a name that resolves outside its watch directory", request.CreateAssetEvent.CiAssetId);
			return;
		}
		// The collision helper may rename the file, so the stored Name is taken from the returned
		// path, not from the asset name in the event.
		fileFullName = await _collisionHelper.GetUniqueFilePathAsync(fileFullName, cancellationToken);
		string fileName = Path.GetFileName(fileFullName);

		// Create file record
		WatchFile newAsset = new() {
			CiAssetId = request.CreateAssetEvent.CiAssetId,
			Name = fileName,
			WatchDirectoryId = request.CreateAssetEvent.WatchDirectoryId,
			CreatedOn = request.CreateAssetEvent.CreatedOn,
			CreatedById = request.CreateAssetEvent.CreatedById,
			CiFolderId = request.CreateAssetEvent.WatchDirectory.CiFolderId,
			Path = fileFullName,
			CorrelationId = Guid.NewGuid().ToString(),
			SyncStatus = WatchFolderSyncStatus.Pending,
			Size = request.CreateAssetEvent.Size
		};
		// Add the new asset to the database
		_dbContext.WatchFiles.Add(newAsset);

		// Update parent directory counts
		await _sender.Send(new UpdateDirectoryCountsCommand(
			request.CreateAssetEvent.WatchDirectoryId,
			newAsset.Size,
			1,
			0,
			0,
			0
		), cancellationToken);

		// Save the changes
		await _dbContext.SaveChangesAsync(cancellationToken);

		// Record audit entry for asset discovery
		await _sender.Send(new RecordAuditEntryCommand(
			$"File \"{newAsset.Name}\" queued for download from CI.",
			request.CreateAssetEvent.WatchDirectory.WatchFolderId,
			WatchAuditEventCategory.Planning,
			newAsset.Path,
			null,
			request.CreateAssetEvent.CiEventId
		), cancellationToken);
	}

	private static bool IsPathInsideDirectory(string directoryPath, string filePath)
	{
		if (string.IsNullOrEmpty(filePath))
			return false;

		// An empty directory path falls back to the current working directory; both paths are
		// resolved in full so ".." segments are collapsed before comparing.
		string baseFull = Path.GetFullPath(string.IsNullOrEmpty(directoryPath) ? "." : directoryPath);
		string fileFull = Path.GetFullPath(filePath);
		// A trailing separator stops a sibling such as "C:\Watch2" from matching the base
		// "C:\Watch" by prefix alone.
		string basePrefix = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;
		// Windows and macOS file systems usually ignore case, so the prefix check matches that;
		// other platforms compare exactly.
		StringComparison comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
			? StringComparison.OrdinalIgnoreCase
			: StringComparison.Ordinal;
		return fileFull.StartsWith(basePrefix, comparison);
	}
}
