/*
 * Groups the bus, task messaging, current message context and result serializer behind a single
 * interface.
 */
using Garrodex.Rebus.Operations;
using Rebus.Bus;
using Rebus.Pipeline;
using SAPHub.Results;

namespace SAPHub;

public interface IOperationContext
{
    IBus Bus { get; }
    ITaskMessaging TaskMessaging { get; }
    IMessageContext MessageContext { get; }
    IResultSerializer ResultSerializer { get; }
}
