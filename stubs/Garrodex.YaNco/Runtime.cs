// Stand-in replacement for Garrodex.YaNco: written from this project's callers only; runtime, runtime settings and field mapping.
using System.Globalization;
using Garrodex.YaNco.TypeMapping;
using LanguageExt;
using LanguageExt.Effects.Traits;

namespace Garrodex.YaNco.TypeMapping
{
    /// <summary>Converts between .NET values and ABAP character data.</summary>
    public interface IFieldMapper
    {
        Either<RfcError, string> ToAbap<T>(string fieldName, T value);
        Either<RfcError, T> FromAbap<T>(string fieldName, string abapValue);
    }

    /// <summary>Dates as YYYYMMDD (YYYYMMDDHHMMSS when a time is set), booleans as "X", numbers invariant; strings are right-trimmed on read.</summary>
    public class DefaultFieldMapper : IFieldMapper
    {
        /// <summary>
        /// Every value is turned into character data here, while the library sets each field
        /// through the RFC call that matches the field's ABAP type.
        /// </summary>
        public Either<RfcError, string> ToAbap<T>(string fieldName, T value) => (object)value switch
        {
            null => "",
            DateTime d => d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyyMMdd" : "yyyyMMddHHmmss", CultureInfo.InvariantCulture),
            DateTimeOffset d => d.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture),
            bool b => b ? "X" : "",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            var o => o.ToString()
        };

        public Either<RfcError, T> FromAbap<T>(string fieldName, string abapValue)
        {
            var v = (abapValue ?? "").TrimEnd();
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            try
            {
                object r = type == typeof(string) ? v
                    : type == typeof(char) ? (abapValue is { Length: > 0 } ? abapValue[0] : ' ')
                    : type == typeof(bool) ? v == "X"
                    : type == typeof(DateTime) ? ParseDate(v)
                    : v.Length == 0 && type.IsValueType ? Activator.CreateInstance(type)
                    : Convert.ChangeType(v, type, CultureInfo.InvariantCulture);
                return (T)r;
            }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
            {
                return new RfcError(RfcRc.RFC_CONVERSION_FAILURE, $"Field {fieldName}: cannot convert '{v}' to {type.Name}");
            }
        }

        private static DateTime ParseDate(string v) => v.Trim('0').Length == 0 ? DateTime.MinValue
            : DateTime.ParseExact(v, v.Length == 8 ? "yyyyMMdd" : "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
    }
}

namespace Garrodex.YaNco
{
    public class RfcRuntimeOptions { }

    /// <summary>Logger (may be null) and field mapper the connections and servers use.</summary>
    public class SAPRfcRuntimeSettings
    {
        public SAPRfcRuntimeSettings(ILogger logger, IFieldMapper fieldMapper, RfcRuntimeOptions options)
        {
            Logger = logger;
            FieldMapper = fieldMapper ?? new DefaultFieldMapper();
            Options = options;
        }

        public ILogger Logger { get; }
        public IFieldMapper FieldMapper { get; }
        public RfcRuntimeOptions Options { get; }
    }

    public class RfcRuntimeConfigurer<RT> where RT : struct, HasCancel<RT>
    {
        private Func<ILogger, IFieldMapper, RfcRuntimeOptions, SAPRfcRuntimeSettings> _settingsFactory;
        private Action<RfcRuntimeOptions> _configureOptions = _ => { };

        public RfcRuntimeConfigurer<RT> UseSettingsFactory(Func<ILogger, IFieldMapper, RfcRuntimeOptions, SAPRfcRuntimeSettings> factory)
        {
            _settingsFactory = factory;
            return this;
        }

        public RfcRuntimeConfigurer<RT> ConfigureOptions(Action<RfcRuntimeOptions> configure)
        {
            _configureOptions += configure;
            return this;
        }

        internal static SAPRfcRuntimeSettings Build(Action<RfcRuntimeConfigurer<RT>> configure)
        {
            var c = new RfcRuntimeConfigurer<RT>();
            configure?.Invoke(c);
            var options = new RfcRuntimeOptions();
            c._configureOptions(options);
            return c._settingsFactory?.Invoke(null, new DefaultFieldMapper(), options) ?? new SAPRfcRuntimeSettings(null, null, options);
        }
    }
}

namespace Garrodex.YaNco.Live
{
    public readonly struct SAPRfcRuntime : HasCancel<SAPRfcRuntime>
    {
        public SAPRfcRuntime(SAPRfcRuntimeSettings settings, CancellationTokenSource source)
        {
            Settings = settings;
            CancellationTokenSource = source;
        }

        public static SAPRfcRuntime New(SAPRfcRuntimeSettings settings) => new(settings, new CancellationTokenSource());

        public SAPRfcRuntimeSettings Settings { get; }
        public SAPRfcRuntime LocalCancel => new(Settings, new CancellationTokenSource());
        public CancellationToken CancellationToken => CancellationTokenSource.Token;
        public CancellationTokenSource CancellationTokenSource { get; }
    }
}
