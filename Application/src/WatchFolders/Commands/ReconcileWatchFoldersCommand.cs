/*
 * Declares ReconcileWatchFoldersCommand, a MediatR request with no data and no response.
 */
using Application.Common.Interfaces;
using MediatR;
using Application.WatchFolders.Services;
using Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Application.WatchFolders.Commands;

public record ReconcileWatchFoldersCommand : IRequest;
