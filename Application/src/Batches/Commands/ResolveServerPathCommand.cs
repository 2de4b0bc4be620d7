/*
 * A request that carries a space id, a catalog flag and a folder id, and is answered with a
 * string.
 */
using MediatR;

namespace Application.Batches.Commands;

public record ResolveServerPathCommand(
    string CiSpaceId,
    bool IsCatalog,
    string CiFolderId) : IRequest<string>;
