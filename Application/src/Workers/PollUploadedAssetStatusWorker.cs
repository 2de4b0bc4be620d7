/*
 * On each run, creates a DI scope, resolves the upload manager and awaits its
 * PollUploadedAssetStatusAsync with the token the base class supplies. The pause between runs
 * comes from PollUploadedAssetStatusWorkerIntervalMs in app configuration, and nothing is carried
 * from one run to the next.
 */
using Application.Users;
using Application.Services;
using Application.Uploads;
using FluentValidation;
using FluentValidation.Results;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Application.Workers
{
    public class PollUploadedAssetStatusWorker : WorkerBase<PollUploadedAssetStatusWorker>
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IAppConfig _config;

        public PollUploadedAssetStatusWorker(IServiceScopeFactory scopeFactory,
                                             IAppConfig config,
                                             ICurrentUser user,
                                             ILogger<PollUploadedAssetStatusWorker> logger): base(user, logger, true)
        {
            _scopeFactory = scopeFactory;
            _config = config;
        }

        protected override async Task ProcessJobAsync(CancellationToken stoppingToken)
        {
            // Disposed asynchronously after the poll completes or throws, releasing the manager
            // and its scoped dependencies.
            await using var scope = _scopeFactory.CreateAsyncScope();

            var uploadManager = scope.ServiceProvider.GetRequiredService<IUploadManager>();

            await uploadManager.PollUploadedAssetStatusAsync(stoppingToken);

        }

        /// <summary>
        /// Read through Current on each call, not stored at construction.
        /// </summary>
        protected override int GetIntervalDelay() => _config.Current.PollUploadedAssetStatusWorkerIntervalMs;
    }
}
