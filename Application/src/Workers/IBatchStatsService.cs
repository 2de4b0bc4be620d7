/*
 * Contract for a cancellable pass that calculates batch statistics.
 */
using Application.Common.Interfaces;
using Domain.Entities;
using Domain.Enums;

namespace Application.Workers;

public interface IBatchStatsService
{
    Task CalculateBatchStatsAsync(CancellationToken cancellationToken);
}
