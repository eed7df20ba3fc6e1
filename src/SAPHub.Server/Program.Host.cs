using System.Linq;
using Garrodex.Hosuto.Modules.Hosting;
using Garrodex.Hosuto.SimpleInjector.Hosting;
using Garrodex.Rebus.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SAPHub.ConnectorModule;
using Serilog;
using SimpleInjector;

namespace SAPHub
{
    partial class Program
    {
        /// <summary>
        /// The modules host: the controller, the API and one connector module per SAP system that
        /// SAPHub:SAPSystemsMapping maps, sharing one in-memory bus network and data-bus store.
        /// </summary>
        internal static IHostBuilder CreateHostBuilder(string[] args)
        {
            var sapConnectorModules = StartupConfiguration(args, services =>
            {
                var configuration = services.GetRequiredService<IConfiguration>();
                var rfcSection = configuration.GetSection("SAPSystems:RFC");
                var sysId = configuration[$"SAPHub:SAPSystemsMapping:{rfcSection.Key}:sysId"];
                return new Container()
                    .RegisterSAPConnectorModules(configuration.GetSection("SAPHub:SAPSystemsMapping"), rfcSection, true)
                    .Select(type => (Module: typeof(SAPConnectorModule<>).MakeGenericType(type),
                        Configuration: Activator.CreateInstance(typeof(SAPConnectorModuleConfiguration<>).MakeGenericType(type), sysId)))
                    .ToArray();
            });

            var builder = ModulesHost.CreateDefaultBuilder(args)
                .ConfigureAppConfiguration(config => config.AddEnvironmentVariables("QCHESSSAP_"))
                .UseSerilog((context, logger) => logger.ReadFrom.Configuration(context.Configuration))
                .ConfigureServices(services => services.AddSingleton<IRebusTransportConfigurer, InMemoryRebusTransportConfigurer>())
                .UseSimpleInjector()
                .HostModule<ControllerModule.ControllerModule>()
                .HostModule<ApiModule.ApiModule>();

            foreach (var (module, configuration) in sapConnectorModules)
                builder.HostModule(module, configuration);

            return builder;
        }
    }
}
