/*
 * Runs a hosted loop that takes work items from an injected background task queue and awaits each
 * one in turn until the host signals shutdown. ExecuteAsync hands the stopping token to this loop,
 * which passes it to both the dequeue call and each work item. An exception from a work item is
 * logged and the loop moves on to the next item. StopAsync logs a message before delegating to the
 * base shutdown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SAPHub.ConnectorModule
{
    public class BackgroundProcessingService : BackgroundService
    {
        private readonly ILogger<BackgroundProcessingService> _logger;
        private readonly IBackgroundTaskQueue _taskQueue;

        public BackgroundProcessingService(IBackgroundTaskQueue taskQueue, ILogger<BackgroundProcessingService> logger)
        {
            _taskQueue = taskQueue;
            _logger = logger;
        }

        public IBackgroundTaskQueue TaskQueue => _taskQueue;

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            await ProcessQueueAsync(stoppingToken);
        }

        private async Task ProcessQueueAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                var workItem = await TaskQueue.DequeueAsync(stoppingToken);

                try
                {
                    // Items run one at a time, so a slow item delays every item queued after it.
                    await workItem(stoppingToken);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, StringResolver.ars(-650157836), StringResolver.ars(-650157943));
                }
            }
        }

        public override async Task StopAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation(StringResolver.ars(-650157894));
            await base.StopAsync(stoppingToken);
        }
    }
}
