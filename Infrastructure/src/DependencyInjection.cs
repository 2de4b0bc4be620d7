/*
 * Registers the Infrastructure services. It builds a SQLite connection string from configuration,
 * registers two save-changes interceptors, and configures ApplicationDbContext to take those
 * interceptors from the provider that creates it. In Development and Staging it also enables
 * sensitive data logging, detailed errors and two SQLite diagnostic interceptors.
 * IApplicationDbContext is mapped to the same scoped context, and TimeProvider.System is
 * registered as a singleton.
 */
using Application.Common.Interfaces;
using Infrastructure.Data;
using Infrastructure.Data.Interceptors;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Infrastructure;

public static class DependencyInjection
{
    public static IServiceCollection AddCiTransferInfrastructure(this IServiceCollection services, IConfiguration configuration)
    {
        var appDataPath = configuration.GetValue<string>("APP_USER_DATA_PATH", "");

        var dataBaseName = configuration.GetValue<string>("DATABASE_NAME") ?? "CiTransfer.db";

        // The separator is added only when a path is set. For example, "/data" gives "Data
        // Source=/data/CiTransfer.db;cache=shared", while an empty path leaves a bare file name
        // relative to the working directory.
        if (!string.IsNullOrWhiteSpace(appDataPath)) appDataPath += Path.DirectorySeparatorChar;

        var connectionString = $"Data Source={appDataPath}{dataBaseName};cache=shared";

        services.AddScoped<ISaveChangesInterceptor, AuditableEntityInterceptor>();
        services.AddScoped<ISaveChangesInterceptor, DispatchDomainEventsInterceptor>();

        services.AddDbContext<ApplicationDbContext>((sp, options) =>
        {
            // Interceptors are resolved from the scope that builds the context, so each scope gets
            // its own auditing and domain-event interceptor instances.
            options.AddInterceptors(sp.GetServices<ISaveChangesInterceptor>());
            var env = sp.GetRequiredService<IHostEnvironment>();
            if (env.IsDevelopment() || env.IsStaging())
            {
                var loggerFactory = sp.GetRequiredService<ILoggerFactory>();
                options.EnableSensitiveDataLogging(true);
                options.EnableDetailedErrors(true);

                options.AddInterceptors(new SqliteQueryPlanWarningInterceptor(
                    loggerFactory.CreateLogger<SqliteQueryPlanWarningInterceptor>(),
                    explainOnOverMs: 5,
                    slowWriteMs: 50,
                    alwaysExplain: false));

                options.AddInterceptors(new SqliteBulkOperationWarningInterceptor(
                     loggerFactory.CreateLogger<SqliteBulkOperationWarningInterceptor>(),
                     slowConnectionMs: 200));
            }
            options.UseSqlite(connectionString);
        });


        // This resolves the interface to the scope's concrete context instead of a second context,
        // so code using either type shares one change tracker and one SaveChanges pipeline.
        services.AddScoped<IApplicationDbContext>(provider => provider.GetRequiredService<ApplicationDbContext>());


        services.AddScoped<ApplicationDbContextInitializer>();
        services.AddSingleton(TimeProvider.System);

        return services;
    }


}
