/*
 * Creates or updates the stored user matching the request's CiUserId, copying its name fields and
 * lowercased email, then saves and returns the result as a UserDto. The lookup, change and save
 * all go through the same database context within one call.
 */
using Application.Common.Interfaces;
using CiApi;
using Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.Users.Queries;

public class GetOrCreateUserQueryHandler(
    IApplicationDbContext context,
    ICiApiClient ciApi,
    ILogger<GetOrCreateUserQueryHandler> logger,
    TimeProvider timeProvider)
    : IRequestHandler<GetOrCreateUserQuery, UserDto>
{
    public async Task<UserDto> Handle(GetOrCreateUserQuery request, CancellationToken cancellationToken)
    {
        // This changes the request object itself, so the caller sees the lowercased email too;
        // invariant casing keeps the result independent of the server's culture.
        request.Email = request.Email.ToLowerInvariant();

        // The query is tracked, so changes to an existing user are picked up by the save below. It
        // matches on CiUserId only, not on email.
        var user = await context.Users.Where(x => x.CiUserId == request.CiUserId)
            .FirstOrDefaultAsync(cancellationToken);

        if (user == null)
        {
            user = new User
            {
                CiUserId = request.CiUserId,
                Name = request.Name,
                FirstName = request.FirstName,
                LastName = request.LastName,
                EmailNormalized = request.Email,
            };
            context.Users.Add(user);
        }
        else
        {
            // Each call overwrites all four fields with the request's values.
            user.Name = request.Name;
            user.FirstName = request.FirstName;
            user.LastName = request.LastName;
            user.EmailNormalized = request.Email;
        }

        await context.SaveChangesAsync(cancellationToken);

        return new UserDto(user.Id, user.CiUserId, user.Name, user.FirstName, user.LastName,
            user.EmailNormalized);
    }
}
