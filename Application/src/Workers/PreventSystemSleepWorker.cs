/*
 * Every 30 seconds, queries application state through MediatR and turns system sleep prevention on
 * or off depending on whether any batches are in progress. The sender comes from a per-run scope,
 * while the sleep prevention service is injected once and reused, so one instance receives every
 * prevent and allow call in sequence.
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
using Application.State.Queries;

namespace Application.Workers
{
    public class PreventSystemSleepWorker : WorkerBase<PreventSystemSleepWorker>
    {
        private readonly IServiceScopeFactory _scopeFactory;
        /// <summary>
        /// Held for the worker's lifetime instead of being resolved per run, so the same instance
        /// sees each run's call.
        /// </summary>
        private readonly ISleepPreventionService _sleepPreventionService;

        public PreventSystemSleepWorker(IServiceScopeFactory scopeFactory,
                                        ISleepPreventionService sleepPreventionService,
                                        ICurrentUser user,
                                        ILogger<PreventSystemSleepWorker> logger): base(user, logger, true)
        {
            _scopeFactory = scopeFactory;
            _sleepPreventionService = sleepPreventionService;
        }

        protected override async Task ProcessJobAsync(CancellationToken stoppingToken)
        {
            await using var scope = _scopeFactory.CreateAsyncScope();

            var sender = scope.ServiceProvider.GetRequiredService<ISender>();

            var state = await sender.Send(new GetApplicationStateQuery(), stoppingToken);
            
            // Any positive count prevents sleep; zero or a negative count allows it. For example,
            // a state with 2 batches in progress calls PreventSystemSleep, and the first run after
            // the count reaches 0 calls AllowSystemSleep. The call is repeated on every run even
            // when the count has not changed.
            if(state.InProgressBatchCount > 0)
            {
                _sleepPreventionService.PreventSystemSleep();
            }
            else
            {
                _sleepPreventionService.AllowSystemSleep();
            }

        }

        /// <summary>
        /// Fixed at 30000 ms instead of being read from configuration, so changing it needs a code
        /// change.
        /// </summary>
        protected override int GetIntervalDelay() => 30000; //every 30 seconds
    }
}
