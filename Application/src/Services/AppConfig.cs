/*
 * Keeps the current application configuration in a settable property, starting from a default
 * instance.
 */
using Domain.Entities;

namespace Application.Services;

public class AppConfig : IAppConfig
{
    public AppConfiguration Current { get; set; } = new AppConfiguration();
}
