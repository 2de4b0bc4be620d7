/*
 * Builds the IPC server's host with the same dependency setup the program uses, and gives tests
 * its services without starting it. CreateAsync points the data path at a fresh temp directory,
 * initializes the database, stores one user and marks that user as current. Tests then resolve
 * scoped services through RunAsync and read UserId. CreateAsync must finish before either is used,
 * and disposing disposes the host.
 */
using Application.Common.Interfaces;
using Application.Users;
using Application.Users.Queries;
using Infrastructure.Data;
using IpcServer.Setup;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace IpcServer.Tests;

/// <summary>
/// The program's host built as Program builds it, in the Development environment, over a new
/// database, and not started: its services run the rules that the workers run.
/// </summary>
public sealed class ProgramHost : IAsyncDisposable
{
    private ProgramHost(IHost host) => Host = host;

    public IHost Host { get; }

    public static async Task<ProgramHost> CreateAsync()
    {
        var dataPath = Directory.CreateTempSubdirectory("ipc-host-").FullName;
        // The data path goes in as a command-line key, so configuration built from these args
        // points the database at this temp directory.
        string[] args = ["--environment", "Development", $"--APP_USER_DATA_PATH={dataPath}"];
        var builder = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder(args);
        builder.SetupIpcServerDependencies(args);
        var host = builder.Build();
        await host.Services.InitializeDatabaseAsync();
        await using var scope = host.Services.CreateAsyncScope();
        var context = scope.ServiceProvider.GetRequiredService<IApplicationDbContext>();
        var user = new Domain.Entities.User { CiUserId = "user-1", Name = "Test", FirstName = "Test", EmailNormalized = "t@example.com" };
        context.Users.Add(user);
        await context.SaveChangesAsync(CancellationToken.None);
        // Set after SaveChangesAsync so user.Id holds the stored key; resolved from the root
        // provider, so UserId later reads the same instance.
        host.Services.GetRequiredService<ICurrentUser>().SetUser(new UserDto(user.Id, user.CiUserId, user.Name, user.FirstName, null, user.EmailNormalized));
        return new ProgramHost(host);
    }

    /// <summary>
    /// Throws if no user is set; CreateAsync always sets one.
    /// </summary>
    public long UserId => Host.Services.GetRequiredService<ICurrentUser>().GetUserId()!.Value;

    /// <summary>
    /// Each call gets its own scope, so scoped services such as the db context are fresh for the
    /// action and disposed when it completes.
    /// </summary>
    public async Task RunAsync<TService>(Func<TService, Task> action) where TService : notnull
    {
        await using var scope = Host.Services.CreateAsyncScope();
        await action(scope.ServiceProvider.GetRequiredService<TService>());
    }

    public async ValueTask DisposeAsync()
    {
        Host.Dispose();
        await Task.CompletedTask;
    }
}
