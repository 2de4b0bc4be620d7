/*
 * A plain row pairing a root id with a speed, a transferred size and a size, all fixed at
 * initialization.
 */
using Application.Common.Interfaces;
using CsvHelper;
using Domain.Entities;
using Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Application.WatchFolders.Queries;

public class SubtreeSpeedRow
{
    public long RootId { get; init; }
    public long Speed { get; init; }
    public long TransferredSize { get; init; }
    public long Size { get; init; }
}
