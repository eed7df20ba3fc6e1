// Stand-in replacement for Garrodex.YaNco: written from this project's callers only; connections (to the SAP stand-in), RfcContext, AddYaNco.
using Garrodex.YaNco.Live;
using Garrodex.YaNco.StandIn;
using Garrodex.YaNco.TypeMapping;
using LanguageExt;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using static LanguageExt.Prelude;

namespace Garrodex.YaNco;

/// <summary>Builds the function that opens connections; the settings choose the SAP stand-in (SapStandIn's keys).</summary>
public class ConnectionBuilder
{
    private readonly IReadOnlyDictionary<string, string> _settings;
    private Action<RfcRuntimeConfigurer<SAPRfcRuntime>> _configureRuntime;

    public ConnectionBuilder(IReadOnlyDictionary<string, string> settings) => _settings = new Dictionary<string, string>(settings);

    public ConnectionBuilder ConfigureRuntime(Action<RfcRuntimeConfigurer<SAPRfcRuntime>> configure)
    {
        _configureRuntime += configure;
        return this;
    }

    public Func<EitherAsync<RfcError, IConnection>> Build()
    {
        var runtime = RfcRuntimeConfigurer<SAPRfcRuntime>.Build(_configureRuntime);
        return () => Open(_settings, runtime).ToAsync();
    }

    internal static Either<RfcError, IConnection> Open(IReadOnlyDictionary<string, string> settings, SAPRfcRuntimeSettings runtime) =>
        StandInConnection.Logged(runtime, SapStandIn.For(settings).Map(s => (IConnection)new StandInConnection(s, runtime)));
}

/// <summary>A session on the stand-in; BAPI_TRANSACTION_COMMIT commits what ZMCF_SD_MIGO_SHD_AUFNR left pending in the same session.</summary>
internal sealed class StandInConnection : IConnection, IRfcHandle
{
    private readonly SapStandIn _standIn;
    private readonly SAPRfcRuntimeSettings _runtime;
    private bool _disposed;

    public StandInConnection(SapStandIn standIn, SAPRfcRuntimeSettings runtime)
    {
        (_standIn, _runtime) = (standIn, runtime);
        _runtime.Logger?.LogDebug("connection opened", SessionId);
    }

    public string SessionId { get; } = Guid.NewGuid().ToString("N");

    public EitherAsync<RfcError, IFunction> CreateFunction(string name) => Checked(() => _standIn.KnowsFunction(name)
        ? Right<RfcError, IFunction>(new DataContainer(name, _runtime.FieldMapper))
        : new RfcError(RfcRc.RFC_NOT_FOUND, $"Function module {name} not found"));

    public EitherAsync<RfcError, Unit> InvokeFunction(IFunction function) => Checked(() =>
    {
        _runtime.Logger?.LogTrace("invoking function", function.Name);
        return function is DataContainer f ? _standIn.Invoke(SessionId, f) : new RfcError(RfcRc.RFC_INVALID_HANDLE, "Unknown function handle");
    });

    public EitherAsync<RfcError, IStructure> CreateStructure(string typeName) =>
        Checked(() => _standIn.Layout(typeName).Map(l => (IStructure)new DataContainer(typeName, _runtime.FieldMapper, l)));

    private EitherAsync<RfcError, T> Checked<T>(Func<Either<RfcError, T>> action) =>
        Logged(_runtime, _disposed ? new RfcError(RfcRc.RFC_INVALID_HANDLE, "Connection is closed") : action()).ToAsync();

    internal static Either<RfcError, T> Logged<T>(SAPRfcRuntimeSettings runtime, Either<RfcError, T> result) =>
        result.MapLeft(e =>
        {
            runtime.Logger?.LogError("RFC call failed", new RfcErrorInfo(e.Code, e.Key, e.Message));
            return e;
        });

    public void Dispose()
    {
        if (!_disposed) _runtime.Logger?.LogDebug("connection closed", SessionId);
        _disposed = true;
    }

    public override string ToString() => SessionId;
}

public class RfcContext : IRfcContext
{
    private readonly Func<EitherAsync<RfcError, IConnection>> _connectionFactory;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private IConnection _connection;

    public RfcContext(Func<EitherAsync<RfcError, IConnection>> connectionFactory) => _connectionFactory = connectionFactory;

    private EitherAsync<RfcError, IConnection> GetConnection() => GetConnectionAsync().ToAsync();

    private async Task<Either<RfcError, IConnection>> GetConnectionAsync()
    {
        await _lock.WaitAsync();
        try
        {
            return _connection != null ? Right<RfcError, IConnection>(_connection)
                : (await _connectionFactory().ToEither()).Map(c => _connection = c);
        }
        finally { _lock.Release(); }
    }

    public EitherAsync<RfcError, TResult> CallFunction<TResult>(string functionName,
        Func<Either<RfcError, IFunction>, Either<RfcError, TResult>> Output) => CallFunction(functionName, f => f, Output);

    public EitherAsync<RfcError, TResult> CallFunction<TResult>(string functionName,
        Func<Either<RfcError, IFunction>, Either<RfcError, IFunction>> Input,
        Func<Either<RfcError, IFunction>, Either<RfcError, TResult>> Output) =>
        from connection in GetConnection()
        from function in connection.CreateFunction(functionName)
        from input in Input(Right<RfcError, IFunction>(function)).ToAsync()
        from _ in connection.InvokeFunction(input)
        from output in Output(Right<RfcError, IFunction>(function)).ToAsync()
        select output;

    public void Dispose()
    {
        _connection?.Dispose();
        _connection = null;
    }
}

public static class YaNcoServiceCollectionExtensions
{
    /// <summary>Registers a scoped IRfcContext over the registered Func&lt;EitherAsync&lt;RfcError, IConnection&gt;&gt;.</summary>
    public static IServiceCollection AddYaNco(this IServiceCollection services)
    {
        services.TryAddScoped<IRfcContext>(sp => new RfcContext(sp.GetRequiredService<Func<EitherAsync<RfcError, IConnection>>>()));
        return services;
    }
}
