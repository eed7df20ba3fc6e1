/*
 * Sets up the SAP connector host by adding the YaNco RFC services and hosting a SimpleInjector
 * container with the bus starter and logging. ConfigureContainer starts a Rebus bus on the
 * connector queue and registers the operation context, the result serializer, the message enricher
 * and the handlers. The handlers are those found in this assembly plus the generic task handler,
 * and the configurable decorator wraps each of them.
 */
using System;
using System.Linq;
using Garrodex.Hosuto.HostedServices;
using Garrodex.Hosuto.Modules;
using Garrodex.Rebus.Configuration;
using Garrodex.Rebus.Operations;
using Garrodex.Rebus.Operations.Workflow;

using Garrodex.Rebus;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SAPHub.Bus;
using SAPHub.Results;
using Rebus.Config;
using Rebus.DataBus;
using Rebus.Handlers;
using Rebus.Routing.TypeBased;
using SimpleInjector;
using SimpleInjector.Integration.ServiceCollection;
using CalmeRia.Messages;
using SAPHub.Messages;
using Garrodex.YaNco;
using static Garrodex.YaNco.FunctionalFunctionsExtensions;

namespace SAPHub.ConnectorModule
{
    public class SAPConnectorModule
    {
        public SAPConnectorModule()
        {
            
        }

        public void ConfigureServices(IServiceProvider sp, IServiceCollection services)
        {
            services.AddYaNco();
        }

        public void AddSimpleInjector(SimpleInjectorAddOptions options)
        {
            
            options.Services.AddHostedService<SimpleInjectorContainingHostedService>();
            options.Services.AddHostedHandler<StartBusModuleHandler>();
            options.AddLogging();
        }

        public virtual void ConfigureContainer(IServiceProvider serviceProvider, Container container)
        {
            // The bus reads from the connector queue with workflow support enabled, which keeps the
            // deferred result replies sent by OperationHandler until they are due.
            container.ConfigureRebus(configurer =>
            {
                // The transport setup is resolved from the outer service provider rather than from
                // the container, and Start runs once the transport and options are configured.
                return configurer
                        .Transport(t => serviceProvider.GetRequiredService<IRebusTransportConfigurer>().Configure(t, QueueNames.SAPConnector))
                        .Options(o => { o.EnableWorkflow(); })
                        .Start();

            });
            container.Register<StartBusModuleHandler>();
            // This is scoped, so each handler scope shares one operation context.
            container.Register<IOperationContext, OperationContext>(Lifestyle.Scoped);
            container.RegisterInstance<IResultSerializer>(new ResultSerializer(Defaults.JsonSerializerOptions));

            container.Collection.Register(typeof(IHandleMessages<>),
                new[]{typeof(SAPConnectorModule).Assembly});
            
            // The task handler is appended after the assembly scan, so the generic task handler
            // joins the handlers of each message type rather than replacing them.
            container.Collection.Append(typeof(IHandleMessages<>), typeof(IncomingTaskMessageHandler<>));
            container.Register<IMessageEnricher, DefaultMessageEnricher>();

            // SimpleInjector applies this decorator to every handler in the collection, each
            // within the current scope.
            container.RegisterDecorator(typeof(IHandleMessages<>),
                typeof(ConfigurableRebusHandlerDecorator<>), Lifestyle.Scoped);
        }

    }
}
