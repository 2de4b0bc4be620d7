/*
 * Builds a WatchAuditEntry from the request and adds it to an injected buffer instead of saving it
 * here, so the handler does no awaiting and returns an already completed task. Each entry is
 * stamped with the current user's id and the UTC time at which the command is handled, not a time
 * supplied by the caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Application.Common.Interfaces;
using Application.Users;
using Domain.Entities;
using Domain.Enums;
using MediatR;
using Microsoft.Extensions.Logging;

namespace Application.WatchFolders.Commands;

public record RecordAuditEntryCommand(
    string Message,
    long WatchFolderId,
    WatchAuditEventCategory Category,
    string ResourcePath,
    string? PreviousResourcePath = null,
    string? CiId = null) : IRequest;

public class RecordAuditEntryCommandHandler : IRequestHandler<RecordAuditEntryCommand>
{
    private readonly Services.IWatchAuditEntryBuffer _auditBuffer;
    private readonly ICurrentUser _user;

    public RecordAuditEntryCommandHandler(Services.IWatchAuditEntryBuffer auditBuffer, ICurrentUser user)
    {
        _auditBuffer = auditBuffer;
        _user = user;
    }

    public Task Handle(RecordAuditEntryCommand request, CancellationToken cancellationToken)
    {
        _auditBuffer.AddEntry(new WatchAuditEntry
        {
            WatchFolderId = request.WatchFolderId,
            Message = request.Message,
            Category = request.Category,
            ResourcePath = request.ResourcePath,
            PreviousResourcePath = request.PreviousResourcePath,
            CiId = request.CiId,
            CreatedById = _user.GetUserId()!.Value,
            CreatedOn = DateTime.UtcNow
        });

        return Task.CompletedTask;
    }
}
