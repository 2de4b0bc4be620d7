/*
 * Contract for collecting completed file parts, singly or as a list, and flushing the collected
 * parts in a cancellable call.
 */
using Application.Common.Interfaces;
using Domain.Entities;
using EFCore.BulkExtensions;
using Microsoft.Extensions.Logging;

namespace Application.Workers;

public interface ITransferPartManager
{
    void AddCompletedPart(FilePart part);
    void AddCompletedParts(List<FilePart> parts);
    Task FlushBufferAsync(CancellationToken cancellationToken);
}
