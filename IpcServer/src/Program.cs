/*
 * Builds the generic host, initializes the database and then application state under one
 * five-minute timeout, and then runs the host until shutdown. Every startup failure is logged as
 * critical and rethrown, and NLog is flushed on exit.
 */
using Application;
using Infrastructure.Data;
using IpcServer.Setup;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog;
using ILogger = Microsoft.Extensions.Logging.ILogger;

public class Program
{
    private static async Task Main(string[] args)
    {
        // Incoming request lines are read from stdin, so its encoding is set to UTF-8 before
        // anything is read.
        Console.InputEncoding = System.Text.Encoding.UTF8;

        var builder = Host.CreateDefaultBuilder(args);
        builder.SetupIpcServerDependencies(args);
        builder.UseConsoleLifetime();

        using var host = builder.Build();
        // The timeout covers only the two initialization steps; host.RunAsync is not given this
        // token.
        var startupTimeout = TimeSpan.FromMinutes(5);
        using var startupCancellation = new CancellationTokenSource(startupTimeout);

        var logger = host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Program");
        try
        {
            logger.LogInformation(
                "Background helper bootstrapping. Startup timeout: {StartupTimeoutMinutes}m",
                startupTimeout.TotalMinutes);

            logger.LogInformation("Initializing database...");
            await host.Services.InitializeDatabaseAsync(startupCancellation.Token);
            logger.LogInformation("Database initialized.");

            logger.LogInformation("Initializing application state...");
            await host.Services.InitializeApplicationAsync(startupCancellation.Token);
            logger.LogInformation("Application state initialized.");

            await host.RunAsync();
        }
        catch (OperationCanceledException ex) when (startupCancellation.IsCancellationRequested)
        {
            logger.LogCritical(ex, "Background helper startup exceeded {StartupTimeoutMinutes}m.", startupTimeout.TotalMinutes);
            throw;
        }
        catch (Exception ex)
        {
            logger.LogCritical(ex, "Background helper failed during startup.");
            throw;
        }
        finally
        {
            // Flushes NLog targets even when startup throws.
            LogManager.Shutdown();
        }
    }
}
