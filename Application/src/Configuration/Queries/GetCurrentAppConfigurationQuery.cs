/*
 * Reads the app configuration row with its user and returns a DTO whose user is loaded again
 * through GetUserByIdQuery.
 */
using Application.Common.Interfaces;
using Application.Users.Queries;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Application.Configuration.Queries;

public class GetCurrentAppConfigurationQuery : IRequest<AppConfigurationDto>;

public class GetCurrentAppConfigurationQueryHandler(IApplicationDbContext context, ISender sender)
    : IRequestHandler<GetCurrentAppConfigurationQuery, AppConfigurationDto>
{
    public async Task<AppConfigurationDto> Handle(GetCurrentAppConfigurationQuery request,
        CancellationToken cancellationToken)
    {
        var appConfiguration = await context.AppConfigurations
            .Include(configuration => configuration.CurrentUser)
            .FirstOrDefaultAsync(cancellationToken);
        
        if (appConfiguration is null)
        {
            // When no configuration row exists, the handler returns null instead of throwing, so
            // callers must check for null.
            return null;
        }

        // Only the user's Id is taken from the included entity, and the returned user data comes
        // from the separate query.
        var currentUser = await sender.Send(new GetUserByIdQuery(appConfiguration.CurrentUser.Id),
            cancellationToken);

        return new AppConfigurationDto(currentUser);
    }
}
