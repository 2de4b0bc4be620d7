/*
 * Declares a MediatR request that carries one integer, MaxFiles, and returns nothing.
 */
using Ardalis.GuardClauses;
using Domain.Entities;
using MediatR;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;

namespace Application.Uploads.Commands;
public record HashCompletedFilesCommand(int MaxFiles) : IRequest;
