/*
 * Loads a single user by primary key without change tracking and maps it to a UserDto, throwing
 * NotFoundException when no row matches.
 */
using Application.Common.Interfaces;
using Ardalis.GuardClauses;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Application.Users.Queries;

public record GetUserByIdQuery(long Id) : IRequest<UserDto>;

public class GetUserByIdQueryHandler(IApplicationDbContext context)
    : IRequestHandler<GetUserByIdQuery, UserDto>
{
    public async Task<UserDto> Handle(GetUserByIdQuery request, CancellationToken cancellationToken)
    {
        var user = await context.Users.AsNoTracking()
            .Where(x => x.Id == request.Id)
            .FirstOrDefaultAsync(cancellationToken);

        if (user == null)
        {
            // The Ardalis exception takes the key as a string first and the entity name second, so
            // an Id of 42 is reported under "42".
            throw new NotFoundException(request.Id.ToString(), "User");
        }

        return new UserDto(user.Id, user.CiUserId, user.Name, user.FirstName, user.LastName, user.EmailNormalized);
    }
}
