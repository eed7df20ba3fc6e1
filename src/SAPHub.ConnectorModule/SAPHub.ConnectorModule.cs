/*
 * Bridges the RFC library's logging interface onto a Microsoft.Extensions.Logging logger and
 * builds RFC connection factories from bound options and configuration. The adapter checks the
 * level before formatting, so JSON serialization of attached data runs only when the entry will be
 * written. Its private converter prints handles, delegates and library-internal wrapper objects as
 * "TypeName:ToString()" text instead of walking into them. The connection factory gives the RFC
 * runtime the same adapter-style logger it was constructed with.
 */
using Garrodex.Rebus.Operations;
using Garrodex.YaNco;
using Garrodex.YaNco.TypeMapping;
using LanguageExt;
using LanguageExt.Common;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using CalmeRia.Messages;
using Rebus.Bus;
using Rebus.DataBus;
using Rebus.Extensions;
using Rebus.Handlers;
using Rebus.Messages;
using Rebus.Pipeline;
using SAPHub.Messages;
using SAPHub.Results;
using SimpleInjector;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static LanguageExt.Prelude;

namespace SAPHub.ConnectorModule
{
    public class RfcLoggingAdapter : Garrodex.YaNco.ILogger
    {
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        public RfcLoggingAdapter(Microsoft.Extensions.Logging.ILogger<RfcLoggingAdapter> logger)
        {
            _logger = logger;
        }
        /// <summary>
        /// Each method returns early when its level is disabled; the string-only overloads forward
        /// with null data, which AppendData turns into the bare message.
        /// </summary>
        public void LogException(Exception exception, string message)
        {
            if (!_logger.IsEnabled(LogLevel.Error))
                return;

            _logger.LogError(exception, message);
        }
        public void LogException(Exception exception)
        {
            if (!_logger.IsEnabled(LogLevel.Error))
                return;

            _logger.LogError(exception, string.Empty);
        }
        public void LogTrace(string message, object data)
        {
            if (!_logger.IsEnabled(LogLevel.Trace))
                return;

            _logger.LogTrace(AppendData(message, data));
        }
        public void LogError(string message, object data)
        {
            if (!_logger.IsEnabled(LogLevel.Error))
                return;

            _logger.LogError(AppendData(message, data));
        }
        public void LogDebug(string message, object data)
        {
            if (!_logger.IsEnabled(LogLevel.Debug))
                return;
            // Debug entries whose data is an RfcErrorInfo keyed "RFC_INVALID_HANDLE" are dropped
            // entirely, while other error infos are still logged.
            if(data is RfcErrorInfo info && info.Key == "RFC_INVALID_HANDLE")
                return;

            _logger.LogDebug(AppendData(message, data));
        }

        public void LogTrace(string message)
        {
            LogTrace(message, null);
        }

        public void LogDebug(string message)
        {
            LogDebug(message, null);
        }

        public void LogError(string message)
        {
            LogError(message, null);
        }

        /// <summary>
        /// With null data the message passes through unchanged; otherwise, for data {A:1}, "msg"
        /// becomes "msg, Data: {"A":1}".
        /// </summary>
        private static string AppendData(string message, object data)
        {
            return data == null ? message : message + ", Data: " + AppendData(data);
        }
        private static string AppendData(object data)
        {
            // ReferenceLoopHandling.Ignore skips a property that points back to an object already
            // being written, instead of throwing.
            return JsonConvert.SerializeObject(data, new JsonSerializerSettings()
            {
                Converters = { new RfcLogJsonConverter() },
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                MaxDepth = 10
            });
        }

        /// <summary>
        /// Write-only converter: because CanRead is false, the serializer never calls ReadJson, so
        /// its NotSupportedException is not reached through normal deserialization.
        /// </summary>
        private sealed class RfcLogJsonConverter : JsonConverter
        {
            public override bool CanRead => false;

            public override bool CanConvert(Type objectType)
            {
                if(typeof(Delegate).IsAssignableFrom(objectType))
                    return true;
                if (typeof(IRfcHandle).IsAssignableFrom(objectType) ||
                    typeof(IDataContainerHandle).IsAssignableFrom(objectType) ||
                    typeof(IFunctionDescriptionHandle).IsAssignableFrom(objectType) ||
                    typeof(IRfcServerHandle).IsAssignableFrom(objectType))
                    return true;

                // Only the immediate base type is tested, not the whole chain, and it must be
                // non-null with a full name before the namespace prefix check runs.
                var objBaseType = objectType.BaseType;
                return objBaseType != null 
                       && objBaseType.FullName != null && 
                       (objectType.BaseType.FullName.StartsWith("Garrodex.YaNco.Wrapper.Internal.Live") 
                        || objectType.BaseType.FullName.StartsWith("Garrodex.YaNco.Wrapper.Internal.Abstractions"));
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var typeName = value.GetType().Name;
                // Emits a single JSON string, so a matched object is never expanded into
                // properties.
                writer.WriteValue($"{typeName}:{value}");
            }

            public override object ReadJson(JsonReader reader, Type objectType, 
                object existingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }
    }
}
namespace SAPHub.ConnectorModule
{
    [Serializable]
    public class RfcConfigMissingException : Exception
    {
        public RfcConfigMissingException() { }
        public RfcConfigMissingException(string message) : base(message) { }
        public RfcConfigMissingException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Serialization constructor used by the formatter-based serialization enabled by the
        /// Serializable attribute.
        /// </summary>
        protected RfcConfigMissingException(
          SerializationInfo info,
          StreamingContext context) : base(info, context) { }
    }
}
namespace SAPHub.ConnectorModule
{
    public class SAPConnectionFactory
    {
        private readonly IConfiguration _configuration;
        private readonly IOptions<SAPConnectorOptions> _options;
        private readonly Garrodex.YaNco.ILogger _logger;
        public SAPConnectionFactory(IConfiguration configuration, 
            IOptions<SAPConnectorOptions> options, Garrodex.YaNco.ILogger logger)
        {
            _configuration = configuration;
            _options = options;
            _logger = logger;
        }

        /// <summary>
        /// Reads the options' Value on each call, so the settings dictionary is rebuilt from
        /// current configuration every time.
        /// </summary>
        public Dictionary<string, string> CreateSettings()
        {
            return _options.Value.GetRfcConfiguration(_configuration);
        }

        /// <summary>
        /// Returns a function rather than a connection, so each invocation of that function can
        /// yield a connection or an RfcError asynchronously.
        /// </summary>
        public Func<EitherAsync<RfcError, IConnection>> CreateConnectionFunc()
        {
            return new ConnectionBuilder(CreateSettings())
                .ConfigureRuntime(ConfigureRuntime)
                .Build();
        }

        private void ConfigureRuntime(RfcRuntimeConfigurer<Garrodex.YaNco.Live.SAPRfcRuntime> c)
        {
            c.UseSettingsFactory(CreateSettings);
        }

        /// <summary>
        /// The logger argument supplied by the runtime is not passed on; the runtime settings use
        /// the logger injected into this factory.
        /// </summary>
        private SAPRfcRuntimeSettings CreateSettings(Garrodex.YaNco.ILogger logger, IFieldMapper fieldMapper, RfcRuntimeOptions options)
        {
            return new SAPRfcRuntimeSettings(_logger, fieldMapper, options);
        }

    }
}
namespace SAPHub.ConnectorModule
{
    /// <summary>
    /// Holds the system id given at construction and exposes it read-only through SystemId.
    /// </summary>
    public class SAPConnectorModuleConfiguration<T>
    {
        private readonly string _sysId;
        public SAPConnectorModuleConfiguration(string sysId)
        {
            _sysId = sysId;
        }
        public string SystemId => _sysId;
    }
}
