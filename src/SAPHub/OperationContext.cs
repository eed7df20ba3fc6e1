/*
 * Bundles the bus, task messaging, current message context and result serializer into one object
 * whose properties are set only by its constructor. Each argument is stored as given, with no null
 * checks.
 */
using Garrodex.Rebus.Operations;
using Rebus.Bus;
using Rebus.Pipeline;
using SAPHub.Results;

namespace SAPHub;

public class OperationContext : IOperationContext
{
    public ITaskMessaging TaskMessaging { get; }
    public IBus Bus { get; }
    public IMessageContext MessageContext { get; }
    public IResultSerializer ResultSerializer { get; }


    public OperationContext(
        IBus bus,
        ITaskMessaging taskMessaging,
        IMessageContext messageContext,
        IResultSerializer resultSerializer)
    {
        Bus = bus;
        TaskMessaging = taskMessaging;
        MessageContext = messageContext;
        ResultSerializer = resultSerializer;
    }
}
