/*
 * Turns the connectors configuration section into generic connector module types. Each entry is
 * bound to a key/value map, variables from a second section are substituted, and every entry
 * naming a Type gets a configuration instance registered in the container while its module type is
 * yielded.
 */
using Microsoft.Extensions.Configuration;
using SimpleInjector;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SAPHub.ConnectorModule
{
    public static partial class SAPConnectorModuleFactory
    {
        /// <summary>
        /// Runs lazily, so nothing is bound or registered until the caller enumerates the result,
        /// and each registration happens just before its type is yielded.
        /// </summary>
        private static IEnumerable<Type> RegisterSAPConnectorModules(IConfiguration connectorsSection,
            IConfiguration variablesSection, string dataPath, Container container)
        {
            var sapshims = new Dictionary<string, Dictionary<string, string>>();
            connectorsSection.Bind(sapshims);

            var variables = new Dictionary<string, string>();
            variablesSection.Bind(variables);

            ReplaceVariables(ref sapshims, variables, dataPath);

            // Re-keys each entry case-insensitively so "Type", "type" or "TYPE" all match.
            foreach (var sapshim in sapshims.Values.Select(v=> v.ToDictionary(k=>k.Key, k=> k.Value,StringComparer.OrdinalIgnoreCase)))
            {
                if (!sapshim.TryGetValue("Type", out var name))
                    continue;

                var typeName = name.ToUpperInvariant();
                var connectorType = GetConnectorTypeFromString(typeName);

                var sapConnectorModuleType = typeof(SAPConnectorModule<>).MakeGenericType(connectorType);
                var connectorConfigType = typeof(SAPConnectorModuleConfiguration<>).MakeGenericType(connectorType);

                //registers the connector configuration as instance of its type
                var connectorConfig = Activator.CreateInstance(connectorConfigType,new object[] { typeName })
                                      ?? throw new InvalidOperationException();
                container.RegisterInstance(connectorConfigType, connectorConfig);

                yield return sapConnectorModuleType;
            }
        }
    }
}
