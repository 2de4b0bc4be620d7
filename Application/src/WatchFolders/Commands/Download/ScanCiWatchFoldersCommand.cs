/*
 * A MediatR request with no fields and no response value, whose registered handler does the work.
 */
using Application.Common.Interfaces;
using Domain.Enums;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.WatchFolders.Commands.Download;

public record ScanCiWatchFoldersCommand : IRequest;
