/*
 * Drives the SQLite state store through a host, a SimpleInjector container and an in-memory Rebus
 * bus on the queue "controller" with workflow turned on. Each test creates operations as a
 * GetEmployees command does, then sends a result or a task failure through the bus, or queries the
 * store directly. Because handling happens asynchronously, the tests poll the database until an
 * operation reaches the expected status. Each test gets its own shared-cache in-memory database,
 * named by a new GUID, so tests do not see each other's rows.
 */
using System.Text.Json;
using CalmeRia.Messages;
using CalmeRia.Messages.Employees;
using Garrodex.Rebus.Configuration;
using Garrodex.Rebus.Operations;
using Garrodex.Rebus.Operations.Workflow;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Rebus.Bus;
using Rebus.Config;
using Rebus.Handlers;
using Rebus.Messages;
using SAPHub.ApiModule.ApiModel;
using SAPHub.Messages;
using SAPHub.Results;
using SAPHub.StateDb;
using SAPHub.StateDb.Model;
using SAPHub.StateDb.Sqlite;
using SimpleInjector;
using SimpleInjector.Lifestyles;
using Xunit;

namespace SAPHub.Core.Tests;

/// <summary>
/// The state store on SQLite, fed by a bus set up as the controller module sets up its own.
/// </summary>
public sealed class StateStoreTests : IAsyncLifetime
{
    /// <summary>
    /// With auto verification off, SimpleInjector does not verify the whole registration on the
    /// first resolve.
    /// </summary>
    private readonly Container _container = new() { Options = { EnableAutoVerification = false } };
    private IHost _host = null!;

    public async Task InitializeAsync()
    {
        _host = Host.CreateDefaultBuilder().ConfigureServices(services => services.AddSimpleInjector(_container,
            options => options.RegisterSqliteStateStore($"Data Source={Guid.NewGuid()};Mode=Memory;Cache=Shared"))).Build();
        // The container is wired to the built host's services before the bus and handlers are
        // registered, and the host starts last.
        _host.Services.UseSimpleInjector(_container);
        var transport = new InMemoryRebusTransportConfigurer();
        // Rebus runs on the in-memory transport with the queue name "controller", which is also
        // the response queue the failed task below names.
        _container.ConfigureRebus(c => c.Transport(t => transport.Configure(t, "controller")).Options(o => o.EnableWorkflow()).Start());
        // Every IHandleMessages<> implementation in the state store's assembly is registered, so
        // the store's own handlers receive the results and failures.
        _container.Collection.Register(typeof(IHandleMessages<>), typeof(StateStoreContext).Assembly);
        await _host.StartAsync();
    }

    public async Task DisposeAsync()
    {
        // The host stops before the container is disposed, and is itself disposed last.
        await _host.StopAsync();
        await _container.DisposeAsync();
        _host.Dispose();
    }

    private async Task<T> InScope<T>(Func<StateStoreContext, Task<T>> action)
    {
        // Each call uses its own async scope and context, so every read comes from the database
        // rather than from entities cached by an earlier call.
        await using var scope = AsyncScopedLifestyle.BeginScope(_container);
        return await action(_container.GetInstance<StateStoreContext>());
    }

    private Task<Guid> StartOperation(AcceptedFormat format, DateTimeOffset? created = null) => InScope(async db =>
    {
        var command = new GetEmployees { Id = Guid.NewGuid(), AcceptedFormat = format };
        var operation = await _container.GetInstance<IOperationStore>().CreateOperation(command);
        // An optional creation time is written into the operation's model before saving, which
        // gives the sort test distinct Created values.
        if (created is not null)
            ((SAPHub.StateDb.Workflows.Operation)operation).Model.Created = created.Value;
        await db.SaveChangesAsync();
        return operation.Id;
    });

    private async Task<OperationModel> WaitForStatus(Guid id, OperationStatus status)
    {
        // Polls up to 100 times, 100 ms apart, which is about ten seconds in all.
        for (var i = 0; i < 100; i++)
        {
            var operation = await InScope(db => db.Operations.AsNoTracking().SingleAsync(x => x.Id == id));
            if (operation.Status == status)
                return operation;
            await Task.Delay(100);
        }
        throw new TimeoutException($"operation {id} did not reach {status}");
    }

    [Fact]
    public async Task ResultResponse_IsStoredAsPagesAndCompletesTheOperation()
    {
        var id = await StartOperation(AcceptedFormat.Annotated);
        var bus = _container.GetInstance<IBus>();
        var stream = new MemoryStream();
        await new ResultSerializer(Defaults.JsonSerializerOptions).SerializeAsync(new CalmeRiaCommand { AcceptedFormat = AcceptedFormat.Annotated },
            stream, new ListResult<int>("numbers", Enumerable.Range(1, 150)), CancellationToken.None);
        stream.Position = 0;
        // The serialized pages travel as a data bus attachment, and the ResultResponse carries
        // only the attachment's ID.
        var attachment = await bus.Advanced.DataBus.CreateAttachment(stream);

        // SendLocal puts the response on the controller's own queue, and the correlation ID header
        // ties it to the operation.
        await bus.SendLocal(new ResultResponse { AttachmentId = attachment.Id, ResultType = ResultType.ListResult, AcceptedFormat = AcceptedFormat.Annotated },
            new Dictionary<string, string> { [Headers.CorrelationId] = id.ToString() });

        var operation = await WaitForStatus(id, OperationStatus.Completed);
        // 150 values at 100 per page give 2 pages: 1 to 100, then 101 to 150.
        Assert.Equal((2, 150, 100, ResultType.ListResult), (operation.TotalResultPages, operation.TotalResultCount, operation.ResultPageSize, operation.ResultDataType));
        var pages = await InScope(db => db.ResultPages.Where(x => x.OperationId == id).OrderBy(x => x.PageNo).ToListAsync());
        Assert.Equal(new[] { 1, 2 }, pages.Select(x => x.PageNo));
        // Pages are stored as the annotated JSON, so page 2's values start at 101.
        Assert.Equal(101, JsonDocument.Parse(pages[1].ResultData).RootElement.GetProperty("values")[0].GetInt32());
    }

    [Fact]
    public async Task FailedTask_MarksTheOperationFailedWithItsMessage()
    {
        var id = await StartOperation(AcceptedFormat.List);

        // The failure goes through the bus to the response queue "controller", and the operation
        // must end Failed with exactly this text as its message.
        await _container.GetInstance<ITaskMessaging>().FailTask(
            new OperationTask<GetEmployees> { OperationId = id, ResponseQueueName = "controller" }, "Oooh, nooo!!", null);

        Assert.Equal("Oooh, nooo!!", (await WaitForStatus(id, OperationStatus.Failed)).StatusMessage);
    }

    [Fact]
    public async Task OperationsPaginatedSpec_SortsByPropertyAndDirectionAndPages()
    {
        var start = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var ids = new[] { await StartOperation(AcceptedFormat.List, start.AddDays(2)), await StartOperation(AcceptedFormat.List, start),
            await StartOperation(AcceptedFormat.List, start.AddDays(1)) };

        async Task<Guid[]> List(int skip, int take, string? sortBy) => await InScope(async _ =>
            (await _container.GetInstance<IStateStoreRepository<OperationModel>>().ListAsync(new OperationsPaginatedSpec(skip, take, sortBy)))
            .Select(x => x.Id).ToArray());

        // Ascending by Created gives ids[1] at start, then ids[2] one day later, then ids[0] two
        // days later.
        Assert.Equal(new[] { ids[1], ids[2], ids[0] }, await List(0, 10, "Created"));
        Assert.Equal(new[] { ids[0], ids[2], ids[1] }, await List(0, 10, "Created,desc"));
        // Skip 1 and take 1 of the descending order leave only the middle operation.
        Assert.Equal(new[] { ids[2] }, await List(1, 1, "Created,desc"));
        // With no sort given, operations come back in Id order, compared as upper-case GUID text,
        // ordinal.
        Assert.Equal(ids.OrderBy(x => x.ToString("D").ToUpperInvariant(), StringComparer.Ordinal).ToArray(), await List(0, 10, null));

        // The same clock time with offset -12 hours is twelve hours later as an instant; reading
        // it back checks that Created keeps its offset once stored.
        var sameClockTimeLater = new DateTimeOffset(start.DateTime, TimeSpan.FromHours(-12));
        await InScope(async db =>
        {
            (await db.Operations.SingleAsync(x => x.Id == ids[1])).Created = sameClockTimeLater;
            return await db.SaveChangesAsync();
        });
        Assert.Equal(sameClockTimeLater, (await InScope(db => db.Operations.AsNoTracking().SingleAsync(x => x.Id == ids[1]))).Created);
    }
}
