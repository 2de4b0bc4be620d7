/*
 * Declares a MediatR request that carries no data and returns no value.
 */
using MediatR;

namespace Application.Uploads.Commands;

public record CreateCiAssetsCommand : IRequest;
