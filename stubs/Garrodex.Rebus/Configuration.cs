// Stand-in replacement for the maker's Garrodex.Rebus and Garrodex.Rebus.Configuration libraries,
// written from this project's callers only: a Rebus bus whose handlers come from a SimpleInjector
// container, the transport set up by the host, and the workflow options.
using Garrodex.Rebus.Operations;
using Rebus.Activation;
using Rebus.Bus;
using Rebus.Config;
using Rebus.DataBus.InMem;
using Rebus.Handlers;
using Rebus.Persistence.InMem;
using Rebus.Pipeline;
using Rebus.Timeouts;
using Rebus.Transport;
using Rebus.Transport.InMem;
using SimpleInjector;
using SimpleInjector.Lifestyles;

namespace Garrodex.Rebus.Configuration
{
    /// <summary>Sets up the transport of a module's bus on the queue it names.</summary>
    public interface IRebusTransportConfigurer
    {
        void Configure(StandardConfigurer<ITransport> transport, string queueName);
    }

    /// <summary>
    /// One in-memory network shared by every module of the process.
    /// </summary>
    public class InMemoryRebusTransportConfigurer : IRebusTransportConfigurer
    {
        public InMemNetwork Network { get; } = new();

        public void Configure(StandardConfigurer<ITransport> transport, string queueName)
            => transport.UseInMemoryTransport(Network, queueName);
    }

    public static class ContainerExtensions
    {
        /// <summary>The data-bus store that the buses of the process share.</summary>
        public static InMemDataStore DataBusStore { get; } = new();

        /// <summary>
        /// Registers the bus (configured and started when it is first resolved, its data bus in the
        /// process's store), the current
        /// message context and the task messaging; handlers resolve from the container, one scope
        /// per message.
        /// </summary>
        public static Container ConfigureRebus(this Container container, Func<RebusConfigurer, IBus> configure)
        {
            container.Options.DefaultScopedLifestyle ??= new AsyncScopedLifestyle();
            container.RegisterSingleton(() => configure(global::Rebus.Config.Configure.With(new SimpleInjectorHandlerActivator(container))
                .Logging(l => l.Console(global::Rebus.Logging.LogLevel.Warn))
                .DataBus(d => d.StoreInMemory(DataBusStore))));
            container.Register(() => MessageContext.Current, Lifestyle.Transient);
            container.RegisterSingleton<ITaskMessaging, TaskMessaging>();
            return container;
        }

        private class SimpleInjectorHandlerActivator(Container container) : IHandlerActivator
        {
            public Task<IEnumerable<IHandleMessages<TMessage>>> GetHandlers<TMessage>(TMessage message, ITransactionContext transactionContext)
            {
                var scope = AsyncScopedLifestyle.BeginScope(container);
                transactionContext.OnDisposed(_ => scope.Dispose());
                return Task.FromResult<IEnumerable<IHandleMessages<TMessage>>>(
                    container.GetRegistration(typeof(IEnumerable<IHandleMessages<TMessage>>)) is null
                        ? []
                        : container.GetAllInstances<IHandleMessages<TMessage>>().ToList());
            }
        }
    }
}

namespace Garrodex.Rebus.Operations.Workflow
{
    public static class WorkflowOptionsExtensions
    {
        /// <summary>Keeps deferred workflow replies in memory until they are due.</summary>
        public static OptionsConfigurer EnableWorkflow(this OptionsConfigurer options)
        {
            StandardConfigurer<ITimeoutManager>.GetConfigurerFrom(options).StoreInMemory();
            return options;
        }
    }
}
