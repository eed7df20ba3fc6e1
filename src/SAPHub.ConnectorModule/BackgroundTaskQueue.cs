using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace SAPHub.ConnectorModule
{
    /// <summary>
    /// Unbounded in-memory queue of work items, read by BackgroundProcessingService.
    /// </summary>
    public class BackgroundTaskQueue : IBackgroundTaskQueue
    {
        private readonly Channel<Func<CancellationToken, ValueTask>> _queue =
            Channel.CreateUnbounded<Func<CancellationToken, ValueTask>>();

        public ValueTask QueueBackgroundWorkItemAsync(Func<CancellationToken, ValueTask> workItem)
            => _queue.Writer.WriteAsync(workItem ?? throw new ArgumentNullException(nameof(workItem)));

        public ValueTask<Func<CancellationToken, ValueTask>> DequeueAsync(CancellationToken cancellationToken)
            => _queue.Reader.ReadAsync(cancellationToken);
    }
}
