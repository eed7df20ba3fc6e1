// Stand-in replacement for the maker's Garrodex.Rebus.Operations library, written from this
// project's callers only: operation tasks, their dispatch and the reporting of a task's outcome.
using Microsoft.Extensions.Logging;
using Rebus.Bus;
using Rebus.Handlers;
using Rebus.Messages;
using Rebus.Pipeline;

namespace Garrodex.Rebus.Operations;

public enum OperationStatus
{
    Queued = 0,
    Running = 1,
    Failed = 2,
    Completed = 3
}

public interface IOperationTaskMessage
{
    Guid OperationId { get; }
    string ResponseQueueName { get; }
}

/// <summary>A command sent to the queue that handles it, with the queue that hears of its outcome.</summary>
public class OperationTask<T> : IOperationTaskMessage
{
    public Guid OperationId { get; set; }
    public T Command { get; set; }
    public string ResponseQueueName { get; set; }
}

public class ErrorData
{
    public string ErrorMessage { get; set; }
    public object AdditionalData { get; set; }
}

/// <summary>Sent to a task's response queue when the task's status changes or it fails.</summary>
public class OperationTaskStatusEvent
{
    public Guid OperationId { get; set; }
    public OperationStatus Status { get; set; }
    public ErrorData Error { get; set; }
}

public interface ITaskMessaging
{
    Task FailTask(IOperationTaskMessage task, string errorMessage, object additionalData);
    Task FailTask(IOperationTaskMessage task, ErrorData error);
}

public class TaskMessaging(IBus bus) : ITaskMessaging
{
    public Task FailTask(IOperationTaskMessage task, string errorMessage, object additionalData)
        => FailTask(task, new ErrorData { ErrorMessage = errorMessage, AdditionalData = additionalData });

    public Task FailTask(IOperationTaskMessage task, ErrorData error)
        => bus.Advanced.Routing.Send(task.ResponseQueueName, new OperationTaskStatusEvent
            { OperationId = task.OperationId, Status = OperationStatus.Failed, Error = error });
}

/// <summary>An operation that was started; the state store supplies its own kind.</summary>
public interface IOperation
{
    Guid Id { get; }
}

/// <summary>Creates the stored record of a new operation for a command, under the command's id.</summary>
public interface IOperationStore
{
    Task<IOperation> CreateOperation(object command);
}

public interface IOperationDispatcher
{
    Task<IOperation> StartNew(object command);
}

/// <summary>
/// Stores a new operation for the command and sends it as OperationTask to the queue that the
/// bus routes it to; the task's outcome goes to responseQueueName.
/// </summary>
public class OperationDispatcher(IBus bus, IOperationStore store, IMessageEnricher enricher, string responseQueueName)
    : IOperationDispatcher
{
    public async Task<IOperation> StartNew(object command)
    {
        var operation = await store.CreateOperation(command);
        var task = (IOperationTaskMessage)Activator.CreateInstance(typeof(OperationTask<>).MakeGenericType(command.GetType()))!;
        ((dynamic)task).OperationId = operation.Id;
        ((dynamic)task).Command = (dynamic)command;
        ((dynamic)task).ResponseQueueName = responseQueueName;
        var headers = new Dictionary<string, string>();
        enricher.Enrich(headers, task);
        await bus.Send(task, headers);
        return operation;
    }
}

/// <summary>Adds headers to an outgoing task message.</summary>
public interface IMessageEnricher
{
    void Enrich(IDictionary<string, string> headers, object message);
}

/// <summary>Correlates every message of an operation by its id.</summary>
public class DefaultMessageEnricher : IMessageEnricher
{
    public void Enrich(IDictionary<string, string> headers, object message)
    {
        if (message is IOperationTaskMessage task)
            headers[Headers.CorrelationId] = task.OperationId.ToString();
    }
}

/// <summary>Reports every incoming operation task as running to its response queue.</summary>
public class IncomingTaskMessageHandler<T>(IBus bus) : IHandleMessages<T> where T : IOperationTaskMessage
{
    public Task Handle(T message)
        => string.IsNullOrEmpty(message.ResponseQueueName)
            ? Task.CompletedTask
            : bus.Advanced.Routing.Send(message.ResponseQueueName, new OperationTaskStatusEvent
                { OperationId = message.OperationId, Status = OperationStatus.Running });
}

/// <summary>Logs each handled message with its type, id and the time its handler took.</summary>
public class ConfigurableRebusHandlerDecorator<T>(IHandleMessages<T> inner, ILogger<IHandleMessages<T>> logger)
    : IHandleMessages<T>
{
    public async Task Handle(T message)
    {
        var started = DateTime.UtcNow;
        await inner.Handle(message);
        logger.LogDebug("{handler} handled {messageType} {messageId} in {elapsed}", inner.GetType().Name,
            typeof(T).Name, MessageContext.Current?.Message.GetMessageId(), DateTime.UtcNow - started);
    }
}
