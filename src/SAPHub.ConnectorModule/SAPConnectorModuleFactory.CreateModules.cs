/*
 * Turns configuration into connector module types: module settings are bound by name, combined
 * with the configPaths entries through MergeFileBasedConfigurations, then each module with a Type
 * setting yields a closed SAPConnectorModule type while its configuration instance is registered
 * in the container. As an iterator, binding and registration run only while the caller enumerates.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using Garrodex.Hosuto.Modules;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using SimpleInjector;


namespace SAPHub.ConnectorModule;

public static partial class SAPConnectorModuleFactory
{
    public static IEnumerable<Type> CreateModules(IConfiguration configuration, IConfiguration configPaths, Container container)
    {
        var connectorModules = new Dictionary<string, Dictionary<string, string>>();
        configuration.Bind(connectorModules);

        var filePathConnectorModuleConfigs = new Dictionary<string, string>();
        configPaths.Bind(filePathConnectorModuleConfigs);
        
        MergeFileBasedConfigurations(ref connectorModules, filePathConnectorModuleConfigs, container);
        
        // Each module's settings are copied into a case-insensitive dictionary so the Type key
        // matches whatever casing the configuration uses.
        foreach (var connectorModuleConfig in connectorModules.Values.Select(config=>
                     new Dictionary<string, string>(
                         config, StringComparer.OrdinalIgnoreCase)))
        {
            // Modules without a Type setting are skipped without raising an error.
            if(!connectorModuleConfig.TryGetValue(nameof(SAPSystemConfiguration.Type), out var sapSystemConfigurationType))
                continue;
            
            var type = sapSystemConfigurationType
                .ToUpperInvariant();

            var sapSystemConfigType = GetSAPSystemConfigurationType(type);
            
            var sapModuleType = typeof(SAPConnectorModule<>).MakeGenericType(sapSystemConfigType);
            var moduleConfigType = typeof(SAPConnectorModuleConfiguration<>).MakeGenericType(sapSystemConfigType);

            // The configuration is built from the upper-cased type string and registered under its
            // closed generic type.
            container.RegisterInstance(moduleConfigType,
                Activator.CreateInstance(moduleConfigType, type) ?? throw new InvalidOperationException());
          
            yield return sapModuleType;
        }
    }
}
