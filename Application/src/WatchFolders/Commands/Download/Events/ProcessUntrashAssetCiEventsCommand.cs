using Domain.Entities;
using MediatR;
using Microsoft.Extensions.Logging;

namespace Application.WatchFolders.Commands.Download.Events;

/// <summary>
/// Command to process unrash events for an asset.
/// </summary>
public record ProcessUntrashAssetCiEventsCommand(CiEvent UntrashAssetEvent) : IRequest;

/// <summary>
/// Handler for synchronizing untrash asset events.
/// </summary>
public class ProcessUntrashAssetCiEventsCommandHandler : IRequestHandler<ProcessUntrashAssetCiEventsCommand>
{
	private ILogger<ProcessUntrashAssetCiEventsCommandHandler> _logger;

	/// <summary>
	/// Initializes a new instance of the <see cref="ProcessUntrashAssetCiEventsCommandHandler"/> class.
	/// </summary>
	/// <param name="logger"></param>
	public ProcessUntrashAssetCiEventsCommandHandler(ILogger<ProcessUntrashAssetCiEventsCommandHandler> logger)
	{
		_logger = logger;
	}

	/// <inheritdoc/>
	public Task Handle(ProcessUntrashAssetCiEventsCommand request, CancellationToken cancellationToken)
	{
		// Only logs the event: the local record and watch directory counts are left unchanged, so
		// the handler completes without side effects.
		_logger.LogInformation("Processing untrash asset event {CiAssetId}", request.UntrashAssetEvent.CiAssetId);

		return Task.CompletedTask;
	}
}
