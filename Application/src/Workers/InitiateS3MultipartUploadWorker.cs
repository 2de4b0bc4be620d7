/*
 * Sends an InitiateS3MultipartUploadsCommand through MediatR on each run, resolving the sender
 * from a DI scope created for that run. Its pacing reuses the CreateAssetsForUploadIntervalMs
 * setting, not a setting of its own. It is the only worker shown here that overrides
 * GetConcurrency.
 */
using Application.Users;
using Application.Services;
using FluentValidation;
using FluentValidation.Results;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using Application.Uploads.Commands;

namespace Application.Workers
{
    public class InitiateS3MultipartUploadWorker : WorkerBase<InitiateS3MultipartUploadWorker>
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IAppConfig _appConfig;

        public InitiateS3MultipartUploadWorker(IServiceScopeFactory scopeFactory,
                                               IAppConfig appConfig,
                                               ILogger<InitiateS3MultipartUploadWorker> logger,
                                               ICurrentUser user) : base(user, logger, true)
        {
            _scopeFactory = scopeFactory;
            _appConfig = appConfig;
        }

        protected override async Task ProcessJobAsync(CancellationToken cancellationToken)
        {
            // The scope, and the sender resolved from it, are disposed when the method returns, so
            // no handler state carries over to the next run.
            await using var scope = _scopeFactory.CreateAsyncScope();

            var sender = scope.ServiceProvider.GetRequiredService<ISender>();

            //step #1 initiate s3 multipart upload
            await sender.Send(new InitiateS3MultipartUploadsCommand(500), cancellationToken);
        }

        /// <summary>
        /// Shares the CreateAssetsForUploadIntervalMs setting, so changing that value also changes
        /// how often this worker runs.
        /// </summary>
        protected override int GetIntervalDelay() => _appConfig.Current.CreateAssetsForUploadIntervalMs;

        /// <summary>
        /// Returns 1 to the base class's concurrency hook instead of keeping the base default,
        /// which the other workers shown here do.
        /// </summary>
        protected override int GetConcurrency() => 1;
    }
}
