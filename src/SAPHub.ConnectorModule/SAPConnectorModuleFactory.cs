/*
 * Turns one mapping section of configuration into validated SAP system entries and emits a
 * runtime-built empty Type per entry, then wires each connector module's services.
 * RegisterSAPConnectorModules reads the mapping named by the RFC section's key and checks it:
 * sysId is mandatory, roles are an optional comma list, and each role may belong to one system
 * only. SAPConnectorModule<T> copies the system id it receives into SAPConnectorOptions and
 * registers YaNco, in-memory IDoc and transaction stores and hosted services. GetRfcConfiguration
 * resolves RFC settings, preferring SAPSystems:RFC and falling back to the matching
 * SAPSystems:DEFAULT entry.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using CalmeRia.Messages;
using Rebus.Bus;
using Rebus.Config;
using Rebus.Retry.Simple;
using SAPHub.Bus;
using SAPHub.ConnectorModule.IDocs;
using SAPHub.Messages;
using SimpleInjector;
using Garrodex.YaNco;
using SAPHub.ConnectorModule;
using Garrodex.Hosuto.HostedServices;
using SimpleInjector.Integration.ServiceCollection;
using SAPHub.Licensing;
using System.Reflection.Emit;
using System.Reflection;
using Microsoft.Win32.SafeHandles;
using System.Security.Cryptography;

namespace SAPHub.ConnectorModule
{
    public static partial class SAPConnectorModuleFactory
    {
        /// <summary>
        /// This is an iterator, so no lookup or validation runs until the result is enumerated.
        /// Configuration errors therefore surface as exceptions at enumeration time, not when this
        /// method is called.
        /// </summary>
        public static IEnumerable<Type> RegisterSAPConnectorModules(this Container container, IConfigurationSection sapSystemsSection, IConfigurationSection sapRfcSection, bool checkUniqueRoles)
        {
            Dictionary<string, Dictionary<string, string>> systemConfigurations = new();

            // The RFC section's key names the child to read. For example, a key of PRD reads
            // sapSystemsSection:PRD, and a missing child throws.
            var systemSection = sapSystemsSection.GetSection(sapRfcSection.Key);
            if (!systemSection.Exists())
                throw new Exception($"SAPHub:SAPSystemsMapping:{sapRfcSection.Key} not found in appsettings.json");

            // Each direct child becomes one entry keyed by its config key. A child that has its
            // own sub-sections has a null Value.
            var mappingKeyValues = systemSection.GetChildren()
                .ToDictionary(x => x.Key, y => y.Value) ?? throw new InvalidOperationException($"SAPHub:SAPSystemsMapping:{sapRfcSection.Key} has no value");

            // build dictionary from requested role to system and back to verify role
            static void BuildSAPRequestedRolesDictionary(ref Dictionary<string, Dictionary<string, string>> manifestSAPSystems, Dictionary<string, string> innerDict, bool checkUniqueRoles)
            {

                innerDict = innerDict.ToDictionary(k => k.Key, v => v.Value);

                // The caller passes in an empty target, so the else branch runs. It requires a
                // non-empty mapping that contains sysId and stores it under the fixed name SNC. A
                // target that already has entries rejects any further non-empty mapping.
                if (manifestSAPSystems.Count > 0)
                {
                    if (innerDict.Count > 0)
                        throw new Exception("ERROR cannot mix unnamed and named SAP systems configurations!");
                }
                else
                {
                    if (innerDict.Count == 0)
                        throw new Exception($"ERROR empty SAP system configuration");
                    // The copied dictionary uses the default ordinal comparer, so a key spelled
                    // sysID or SysId fails this lookup.
                    if (!innerDict.TryGetValue("sysId", out String? sysId))
                        throw new Exception($"SAP system configuration missing mandatory key [sysId]");
                    manifestSAPSystems.Add("SNC", innerDict);
                }

                // Without the uniqueness check, role names are never parsed, so unknown ones are
                // not rejected either.
                if (!checkUniqueRoles)
                    return;

                var sapSystems = new Dictionary<string, SAPConnectorRole[]>();

                foreach (var system in manifestSAPSystems)
                {
                    var systemSettings = system.Value.ToDictionary(k => k.Key, v => v.Value);

                    // In this loop, a system lacking sysId is skipped rather than rejected.
                    if (!systemSettings.TryGetValue("sysId", out var sysId))
                        continue;

                    var roles = new List<SAPConnectorRole>();
                    // nameof(roles) is the literal key "roles". Its value is split on commas and
                    // each part is parsed ignoring case, so "a,B" parses like "A,B". Any part that
                    // cannot be parsed throws.
                    if (systemSettings.TryGetValue(nameof(roles), out var rolesAsString))
                    {
                        foreach (var roleAsString in rolesAsString.Split(','))
                        {
                            if (!Enum.TryParse<SAPConnectorRole>(roleAsString, true, out var role))
                                throw new Exception($"System '{system.Key}' contains unknown role '{roleAsString}");
                            roles.Add(role);
                        }
                    }

                    if (roles.Count == 0)
                        // Unless the roles have been specified, we assume all roles.
                        roles.AddRange(Enum.GetValues<SAPConnectorRole>());

                    // If two systems had the same sysId, Add would throw an ArgumentException
                    // here.
                    sapSystems.Add(sysId, roles.ToArray());
                }

                var roleOfSystems = new Dictionary<SAPConnectorRole, string>();

                // Other way around: ensure that every role is provided by just a single system.
                foreach (var (sapSystem, roles) in sapSystems)
                foreach (var role in roles)
                {
                    // Any role seen before throws, even one listed twice by the same system.
                    // Listing one valid role twice fails on the second occurrence, naming that
                    // system on both sides of the message.
                    if (roleOfSystems.TryGetValue(role, out var otherSystem))
                        throw new Exception($"System '{sapSystem}' contains duplicate role " +
                                            $"'{role}' already used by system '{otherSystem}");

                    roleOfSystems.Add(role, sapSystem);
                }
            }

            // The fresh dictionary is passed by ref. After a successful call it holds the single
            // SNC entry.
            BuildSAPRequestedRolesDictionary(ref systemConfigurations, mappingKeyValues, checkUniqueRoles);

            // One type is yielded per stored system name, so a valid mapping yields exactly one
            // type, built from SNC.
            foreach (var systemName in systemConfigurations.Keys)
                yield return CreateDynamicType(systemName);
        }

        /// <summary>
        /// Builds a new run-only dynamic assembly on every call and defines an empty public type in
        /// it. The namespace constant and the argument are joined without a dot, so SNC gives
        /// DynamicNamespaces.SAPConnectorConfigsSNC. Each call returns a distinct Type even for the
        /// same argument, because each type lives in its own assembly.
        /// </summary>
        private static Type CreateDynamicType(string argument)
        {
            const string dynamicSystemNamespace = "DynamicNamespaces.SAPConnectorConfigs";

            var assemblyName = new AssemblyName("DynamicAssembly_");
            var assemblyBuilder = AssemblyBuilder.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Run);
            var moduleBuilder = assemblyBuilder.DefineDynamicModule(assemblyName.Name ?? "DynamicAssembly_");
            var typeBuilder = moduleBuilder.DefineType(dynamicSystemNamespace + argument, TypeAttributes.Public);

            // CreateType returns a nullable Type, and a null result is turned into an exception.
            return typeBuilder.CreateType() ?? throw new InvalidOperationException();
        }

    }

    /// <summary>
    /// Here T is used only as the type argument of the configuration the constructor receives.
    /// </summary>
    public class SAPConnectorModule<T> : SAPConnectorModule
    {
        private readonly string _systemId;

        public SAPConnectorModule(SAPConnectorModuleConfiguration<T> configuration)
        {
            _systemId = configuration.SystemId;
        }

        /// <summary>
        /// Registers YaNco and the RFC services as singletons. The connection function is resolved
        /// from SAPConnectionFactory once, on first request, and then shared.
        /// </summary>
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddYaNco();
            services.AddSingleton<Garrodex.YaNco.ILogger, RfcLoggingAdapter>();
            services.AddSingleton<SAPConnectionFactory>();
            services.AddSingleton(sp => sp.GetRequiredService<SAPConnectionFactory>().CreateConnectionFunc());
            services.AddSingleton<ITransactionalRfcHandler<Garrodex.YaNco.Live.SAPRfcRuntime>, SimpleInjectorTransactionalRfcHandler>();
            services.AddSingleton<IIDocProcessingQueue, InMemoryIDocProcessingQueue>();
            services.AddSingleton<ISAPTransactionManager, InMemorySAPTransactionManager>();
            services.AddSingleton<IBackgroundTaskQueue, BackgroundTaskQueue>();
            // The configure delegate closes over _systemId, so every SAPConnectorOptions resolved
            // from this collection carries this module's system id.
            services.AddOptions<SAPConnectorOptions>().Configure(cfg => { cfg.SysId = _systemId; });
            
            services.AddMemoryCache();
        }

        /// <summary>
        /// Declared with new, this method hides the base member, so a call through a
        /// SAPConnectorModule reference runs the base version, not this one.
        /// </summary>
        public new void AddSimpleInjector(SimpleInjectorAddOptions options)
        {
            options.Services.AddHostedService<BusStartupService>();
            options.Services.AddHostedHandler<StartBusModuleHandler>();
            options.Services.AddHostedService<SAPIDocServer>();
            options.Services.AddHostedService<AsyncIDocQueueLoop>();  

            options.Services.AddHostedService<BackgroundProcessingService>();
            // Scans the assembly that defines SAPConnectorModule for concrete implementations of
            // these two abstractions and registers each set as a collection.
            options.Container.Collection.Register<IDocDataExtractorBase>(typeof(SAPConnectorModule).Assembly);
            options.Container.Collection.Register<IIDocDataProcessor>(typeof(SAPConnectorModule).Assembly);


            options.AddLogging();

        }
    }

    public class StartBusModuleHandler : IHostedServiceHandler
    {
        private readonly IBus _bus;

        public StartBusModuleHandler(IBus bus)
        {
          _bus = bus;
        }

        /// <summary>
        /// Returns an already completed task without awaiting anything or checking the token.
        /// </summary>
        public Task Execute(CancellationToken stoppingToken)
        {
            return Task.CompletedTask;
        }
    }

    public class SAPConnectorOptions
    {
        private string _sysId = string.Empty;

        public SAPConnectorOptions()
        {
        }

        public string SysId
        {
            get => _sysId;
            set => _sysId = value;
        }

        /// <summary>
        /// Prefers the flat SAPSystems:RFC section. Only when that binds no entries does it search
        /// SAPSystems:DEFAULT, whose children are settings maps, for the first one whose
        /// upper-cased sysId equals SysId. SysId itself is not upper-cased, so a SysId of ABC
        /// matches a sysId of abc or ABC, while a SysId of abc matches nothing.
        /// </summary>
        public Dictionary<string, string> GetRfcConfiguration(IConfiguration configuration)
        {
            var systemConfigFound = new Dictionary<string, string>();
            configuration.GetSection("SAPSystems:RFC").Bind(systemConfigFound);

            if (systemConfigFound.Count == 0)
            {
                var systemSelected = new Dictionary<string, Dictionary<string, string>>();

                configuration.GetSection("SAPSystems:DEFAULT").Bind(systemSelected);

                foreach (var systemConfig in systemSelected.Select(d => d.Value))
                {
                    if (systemConfig.TryGetValue("sysId", out var sysId) && sysId.ToUpperInvariant() == SysId)
                    {
                        systemConfigFound = systemConfig;
                        break;
                    }
                }
            }
            else
            {
                systemConfigFound = systemConfigFound.ToDictionary(x => x.Key, y => y.Value);
            }

            // Null values are dropped in every case and a new dictionary is returned. When neither
            // section yields a match, the result is empty rather than null.
            systemConfigFound = systemConfigFound
                .Where(kv => kv.Value != null)
                .ToDictionary(v => v.Key, v => v.Value);

            return systemConfigFound;
        }
    }
}
