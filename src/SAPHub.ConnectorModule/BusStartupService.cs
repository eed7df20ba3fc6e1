using System.Collections.Generic;
using Garrodex.Hosuto.HostedServices;
using SimpleInjector;

namespace SAPHub.ConnectorModule
{
    /// <summary>
    /// Executes the module's hosted handlers, among them StartBusModuleHandler, while the module
    /// starts, so the bus runs before the services registered after this one.
    /// </summary>
    public class BusStartupService(Container container, IEnumerable<HostedHandlerRegistration> handlers)
        : SimpleInjectorContainingHostedService(container, handlers);
}
