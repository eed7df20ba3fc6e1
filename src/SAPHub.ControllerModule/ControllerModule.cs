using Garrodex.Hosuto.HostedServices;
using Garrodex.Rebus.Configuration;
using Garrodex.Rebus.Operations;
using Garrodex.Rebus.Operations.Workflow;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Rebus.Bus;
using Rebus.Config;
using Rebus.Handlers;
using SAPHub.AppDb.Config;
using SAPHub.Bus;
using SAPHub.Results;
using SAPHub.StateDb;
using SAPHub.StateDb.Sqlite;
using SimpleInjector;
using SimpleInjector.Integration.ServiceCollection;

namespace SAPHub.ControllerModule;

/// <summary>
/// Handles the local commands and the update events on the controller's queue against the
/// application database, and records the outcome of every operation in the state store.
/// </summary>
public class ControllerModule
{
    public void AddSimpleInjector(SimpleInjectorAddOptions options, IConfiguration configuration)
    {
        options.AddLogging();
        options.RegisterSqliteStateStore(configuration["StateStore:ConnectionString"]);
        options.RegisterAppData(configuration.GetSection("AppData").Get<AppDataOptions>() ?? new AppDataOptions());
        options.Services.AddHostedService<SimpleInjectorContainingHostedService>();
        options.Services.AddHostedHandler<StartBusHandler>();
    }

    public void ConfigureContainer(IServiceProvider serviceProvider, Container container)
    {
        container.ConfigureRebus(configurer => configurer
            .Transport(t => serviceProvider.GetRequiredService<IRebusTransportConfigurer>().Configure(t, QueueNames.Controller))
            .Options(o => o.EnableWorkflow())
            .Start());
        container.Register<StartBusHandler>();
        container.Register<IOperationContext, OperationContext>(Lifestyle.Scoped);
        container.RegisterInstance<IResultSerializer>(new ResultSerializer(Defaults.JsonSerializerOptions));

        container.Collection.Register(typeof(IHandleMessages<>),
            new[] { typeof(ControllerModule).Assembly, typeof(StateStoreContext).Assembly });
        container.Collection.Append(typeof(IHandleMessages<>), typeof(IncomingTaskMessageHandler<>));
        container.RegisterDecorator(typeof(IHandleMessages<>),
            typeof(ConfigurableRebusHandlerDecorator<>), Lifestyle.Scoped);
    }

    /// <summary>Starts the bus when the module starts.</summary>
    public class StartBusHandler(IBus bus) : IHostedServiceHandler
    {
        public Task Execute(CancellationToken stoppingToken) => Task.CompletedTask;
    }
}
