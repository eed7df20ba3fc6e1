/*
 * Declares a queue contract where callers enqueue cancellable asynchronous work items and a
 * consumer dequeues them.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace SAPHub.ConnectorModule
{
    public interface IBackgroundTaskQueue
    {
        ValueTask QueueBackgroundWorkItemAsync(Func<CancellationToken, ValueTask> workItem);
        ValueTask<Func<CancellationToken, ValueTask>> DequeueAsync(CancellationToken cancellationToken);
    }
}
