/*
 * Configures the host for the IPC server. It first builds a separate configuration from
 * command-line arguments and environment variables, because local API options are needed while
 * services are being registered. It adds the same two sources to the host's app configuration,
 * then registers infrastructure, application, the local API, the IPC services and the hosted
 * IpcServer. Finally it replaces the logging providers with NLog, registering the Ipc and file
 * targets.
 */
using Application;
using Infrastructure;
using NLog;
using IpcServer.LocalApi;
using IpcServer.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using IpcServer.Logger;
using NLog.Extensions.Logging;
using NLog.Targets;
using Microsoft.Extensions.Logging;

namespace IpcServer.Setup;

public static class DependencyInjection
{
    public static void SetupIpcServerDependencies(this IHostBuilder builder, string[] arguments)
    {
        var configuration = new ConfigurationBuilder()
            .AddCommandLine(arguments)
            .AddEnvironmentVariables()
            .Build();

        var localApiOptions = LocalApiOptions.FromConfiguration(configuration);

        builder.ConfigureAppConfiguration(configurationBuilder =>
        {
            configurationBuilder
                .AddCommandLine(arguments)
                .AddEnvironmentVariables();
        });

        builder
            .ConfigureServices((context, services) =>
            {
                services.AddCiTransferInfrastructure(context.Configuration);
                services.AddCiTransferApplication();
                LocalTransferStatusApi.AddLocalTransferStatusApi(services, localApiOptions);

                // There is one stdio service for the whole process, while channels, handlers and
                // event handlers are transient; every channel instance therefore writes to the
                // same console streams.
                services.AddSingleton<IInputOutputService, StandardIoService>();
                services.AddTransient<IIpcRequestHandler, IpcRequestHandler>();
                services.AddTransient<IIpcChannel, IpcChannel>();
                services.AddTransient<Application.Common.Interfaces.IApplicationEventHandler, IpcApplicationEventHandler>();

                services.AddHostedService<IpcServer>();

                services.AddLogging(loggingBuilder =>
                {
                    // Removes the default console logger, which would otherwise write to stdout,
                    // the same stream that carries IPC messages.
                    loggingBuilder.ClearProviders();

                    var logDirectoryPath = Environment.GetEnvironmentVariable("APP_LOGS_PATH");

                    // Exposes the path to NLog layouts as the gdc value logDirectory; it is null
                    // when APP_LOGS_PATH is unset.
                    GlobalDiagnosticsContext.Set("logDirectory", logDirectoryPath);

                    LogManager.Setup()
                        .SetupExtensions(ext =>
                        {
                            ext.RegisterTarget<IpcLogTarget>("Ipc");
                            ext.RegisterTarget<ConcurrentFileTarget>();
                        });

                    loggingBuilder.AddNLog();
                });
            });
    }
}
