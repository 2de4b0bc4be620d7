namespace Application.Uploads.Commands;

using Application.Common.Interfaces;
using Application.Services;
using Domain.Entities;
using EFCore.BulkExtensions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using ILogger = Microsoft.Extensions.Logging.ILogger;

/// <summary>
/// MaxItems defaults to 500 when the caller gives no value.
/// </summary>
public record InitiateS3MultipartUploadsCommand(int MaxItems = 500) : IRequest;
