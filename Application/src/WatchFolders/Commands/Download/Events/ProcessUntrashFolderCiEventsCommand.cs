using Domain.Entities;
using MediatR;
using Microsoft.Extensions.Logging;

namespace Application.WatchFolders.Commands.Download.Events;

/// <summary>
/// Command to process untrash events for a folder.
/// </summary>
public record ProcessUntrashFolderCiEventsCommand(CiEvent UntrashFolderEvent) : IRequest;

/// <summary>
/// Handler for synchronizing untrash folder events.
/// </summary>
public class ProcessUntrashFolderCiEventsCommandHandler : IRequestHandler<ProcessUntrashFolderCiEventsCommand>
{
	private ILogger<ProcessUntrashFolderCiEventsCommandHandler> _logger;

	/// <summary>
	/// Initializes a new instance of the <see cref="ProcessUntrashFolderCiEventsCommandHandler"/> class.
	/// </summary>
	/// <param name="logger"></param>
	public ProcessUntrashFolderCiEventsCommandHandler(ILogger<ProcessUntrashFolderCiEventsCommandHandler> logger)
	{
		_logger = logger;
	}

	/// <inheritdoc/>
	public Task Handle(ProcessUntrashFolderCiEventsCommand request, CancellationToken cancellationToken)
	{
		// Only logs the event: no watch directory or file records are touched, and the task
		// completes at once.
		_logger.LogInformation("Processing untrash folder event {WatchDirectoryId}", request.UntrashFolderEvent.TargetWatchDirectoryId);

		return Task.CompletedTask;
	}
}
