using System.Text.Json;
using CalmeRia.Messages;
using Garrodex.Rebus.Operations;
using Rebus.Bus;
using Rebus.Handlers;
using Rebus.Messages;
using Rebus.Pipeline;
using SAPHub.Messages;
using SAPHub.Results;
using SAPHub.StateDb.Model;

namespace SAPHub.StateDb.Workflows;

/// <summary>
/// An operation started for a command; its record is saved with the caller's changes.
/// </summary>
public class Operation(OperationModel model) : IOperation
{
    public OperationModel Model { get; } = model;

    public Guid Id => Model.Id;
}

/// <summary>
/// Adds the record of a new, queued operation under the command's id to the state store.
/// </summary>
public class OperationStore(StateStoreContext dbContext) : IOperationStore
{
    public async Task<IOperation> CreateOperation(object command)
    {
        var calmeRiaCommand = (CalmeRiaCommand)command;
        var model = new OperationModel
        {
            Id = calmeRiaCommand.Id.GetValueOrDefault(),
            Name = command.GetType().Name,
            Status = OperationStatus.Queued,
            AcceptedFormat = calmeRiaCommand.AcceptedFormat ?? AcceptedFormat.List,
            Created = DateTimeOffset.UtcNow,
            LastUpdate = DateTimeOffset.UtcNow
        };
        await dbContext.Operations.AddAsync(model);
        return new Operation(model);
    }
}

/// <summary>
/// Records what the handlers report of an operation: its result pages and completion, that it runs,
/// or that it failed with a message. The operation is the one the message is correlated with.
/// </summary>
public class OperationResultHandler(StateStoreContext dbContext, IBus bus, IMessageContext messageContext)
    : IHandleMessages<ResultResponse>, IHandleMessages<OperationTaskStatusEvent>
{
    public async Task Handle(ResultResponse message)
    {
        var operation = await dbContext.Operations.FindAsync(Guid.Parse(messageContext.Headers[Headers.CorrelationId]));
        if (operation is null)
            return;

        await using var data = await bus.Advanced.DataBus.OpenRead(message.AttachmentId);
        var pages = await JsonSerializer.DeserializeAsync<ResultPage[]>(data, Defaults.JsonSerializerOptions) ?? [];

        foreach (var page in pages)
        {
            dbContext.ResultPages.Add(new ResultPageModel
                { OperationId = operation.Id, PageNo = page.PageData.PageNo, ResultData = page.ResultData });
        }

        var pageData = pages.FirstOrDefault()?.PageData ?? default;
        operation.TotalResultPages = pageData.TotalPages;
        operation.TotalResultCount = pageData.TotalCount;
        operation.ResultPageSize = pageData.PageSize;
        operation.ResultDataType = message.ResultType;
        operation.AcceptedFormat = message.AcceptedFormat;
        operation.Status = OperationStatus.Completed;
        operation.LastUpdate = DateTimeOffset.UtcNow;
        await dbContext.SaveChangesAsync();
    }

    public async Task Handle(OperationTaskStatusEvent message)
    {
        var operation = await dbContext.Operations.FindAsync(message.OperationId);
        // A late running report does not reopen a completed or failed operation.
        if (operation is null || operation.Status is OperationStatus.Completed or OperationStatus.Failed)
            return;

        operation.Status = message.Status;
        operation.StatusMessage = message.Error?.ErrorMessage;
        operation.LastUpdate = DateTimeOffset.UtcNow;
        await dbContext.SaveChangesAsync();
    }
}
