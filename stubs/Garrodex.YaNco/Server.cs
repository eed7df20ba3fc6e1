// Stand-in replacement for Garrodex.YaNco: written from this project's callers only; the RFC server, which receives
// the IDoc files of the SAP stand-in's folder through the transactional RFC handler.
using Garrodex.YaNco.Live;
using Garrodex.YaNco.StandIn;
using LanguageExt;
using LanguageExt.Common;
using LanguageExt.Effects.Traits;
using Newtonsoft.Json.Linq;
using static LanguageExt.Prelude;

namespace Garrodex.YaNco;

public class ServerBuilder
{
    private readonly IReadOnlyDictionary<string, string> _settings;
    private IReadOnlyDictionary<string, string> _clientSettings;
    private ITransactionalRfcHandler<SAPRfcRuntime> _tRfc;
    private Action<RfcRuntimeConfigurer<SAPRfcRuntime>> _runtime;
    private readonly RfcServerClientConfigurer<SAPRfcRuntime> _client = new();
    private Action<RfcServerStateChange> _stateListener;
    private Action<ConnectionAttributes, RfcErrorInfo> _errorListener;

    public ServerBuilder(IReadOnlyDictionary<string, string> settings) => _settings = new Dictionary<string, string>(settings);

    public ServerBuilder WithTransactionalRfc(ITransactionalRfcHandler<SAPRfcRuntime> handler) => With(() => _tRfc = handler);
    public ServerBuilder ConfigureRuntime(Action<RfcRuntimeConfigurer<SAPRfcRuntime>> configure) => With(() => _runtime += configure);
    public ServerBuilder WithServerStateListener(Action<RfcServerStateChange> listener) => With(() => _stateListener += listener);
    public ServerBuilder WithServerErrorListener(Action<ConnectionAttributes, RfcErrorInfo> listener) => With(() => _errorListener += listener);

    /// <summary>Settings of the connection the function handlers get (CalledFunction.UseConnection); configure registers the handlers.</summary>
    public ServerBuilder WithClientConnection(IReadOnlyDictionary<string, string> settings, Action<RfcServerClientConfigurer<SAPRfcRuntime>> configure) =>
        With(() =>
        {
            _clientSettings = new Dictionary<string, string>(settings);
            configure(_client);
        });

    /// <summary>
    /// Build only checks the settings through SapStandIn.For and opens no gateway registration; the
    /// client connection is opened later, once per UseConnection call.
    /// </summary>
    public EitherAsync<RfcError, IRfcServer<SAPRfcRuntime>> Build()
    {
        var runtime = RfcRuntimeConfigurer<SAPRfcRuntime>.Build(_runtime);
        var clientSettings = _clientSettings ?? _settings;
        return SapStandIn.For(_settings).Map(_ => (IRfcServer<SAPRfcRuntime>)new StandInRfcServer(_settings, runtime, _tRfc,
            _client.Handlers, () => ConnectionBuilder.Open(clientSettings, runtime).ToAsync(), _stateListener, _errorListener)).ToAsync();
    }

    private ServerBuilder With(Action set)
    {
        set();
        return this;
    }
}

public class RfcServerClientConfigurer<RT> where RT : struct, HasCancel<RT>
{
    internal List<(string Name, Func<CalledFunction<RT>, Aff<RT, Unit>> Handler)> Handlers { get; } = new();

    public RfcServerClientConfigurer<RT> WithFunctionHandler(string functionName, Func<CalledFunction<RT>, Aff<RT, Unit>> handler)
    {
        Handlers.Add((functionName, handler));
        return this;
    }
}

public static class RfcServerExtensions
{
    public static async Task<IRfcServer<RT>> StartOrException<RT>(this EitherAsync<RfcError, IRfcServer<RT>> server)
        where RT : struct, HasCancel<RT> =>
        (await server.Bind(s => s.Start().Map(_ => s)).ToEither())
        .Match(s => s, e => throw new InvalidOperationException($"RFC server could not be started: {e.Message}"));
}

/// <summary>A function called on the server: its data, the tRFC transaction id and the server's client connection.</summary>
public class CalledFunction<RT> where RT : struct, HasCancel<RT>
{
    private readonly Func<EitherAsync<RfcError, IConnection>> _connect;

    internal CalledFunction(IRfcHandle handle, IFunction function, string transactionId, Func<EitherAsync<RfcError, IConnection>> connect)
    {
        RfcHandle = handle;
        Function = function;
        TransactionId = transactionId;
        _connect = connect;
    }

    public IRfcHandle RfcHandle { get; }
    public IFunction Function { get; }
    public string TransactionId { get; }

    public EitherAsync<RfcError, T> UseConnection<T>(Func<IConnection, EitherAsync<RfcError, T>> use) => _connect().Use(c => c.Bind(use));

    public FunctionProcessing<RT, TInput> Input<TInput>(Func<Either<RfcError, IFunction>, Either<RfcError, TInput>> input) =>
        new(() => input(Right<RfcError, IFunction>(Function)).ToAsync());
}

/// <summary>The steps of a called function: Input, then Process, then NoReply gives the handler's effect.</summary>
public class FunctionProcessing<RT, T> where RT : struct, HasCancel<RT>
{
    private readonly Func<EitherAsync<RfcError, T>> _result;
    internal FunctionProcessing(Func<EitherAsync<RfcError, T>> result) => _result = result;

    public FunctionProcessing<RT, TOutput> Process<TOutput>(Func<T, EitherAsync<RfcError, TOutput>> process) => new(() => _result().Bind(process));

    public FunctionProcessing<RT, TOutput> Process<TOutput>(Func<T, Either<RfcError, TOutput>> process) => new(() => _result().Bind(i => process(i).ToAsync()));

    public Aff<RT, Unit> NoReply() => AffMaybe<RT, Unit>(async _ =>
        (await _result().ToEither()).Match(_ => Fin<Unit>.Succ(unit), e => Fin<Unit>.Fail(e.Error)));
}

/// <summary>
/// The RFC server on the SAP stand-in. It polls the standin_idocs folder and delivers each *.json file as a tRFC: OnCheck,
/// each function handler with the file's tables, OnCommit, OnConfirm; OnRollback when a handler or the commit fails.
/// Failures go to the error listener and logger; the file moves to done/ (committed) or error/.
/// </summary>
public sealed class StandInRfcServer : IRfcServer<SAPRfcRuntime>, IRfcServerHandle
{
    private readonly SAPRfcRuntimeSettings _runtime;
    private readonly ITransactionalRfcHandler<SAPRfcRuntime> _tRfc;
    private readonly List<(string Name, Func<CalledFunction<SAPRfcRuntime>, Aff<SAPRfcRuntime, Unit>> Handler)> _handlers;
    private readonly Func<EitherAsync<RfcError, IConnection>> _connect;
    private readonly Action<RfcServerStateChange> _stateListener;
    private readonly Action<ConnectionAttributes, RfcErrorInfo> _errorListener;
    private readonly ConnectionAttributes _attributes;
    private readonly int _pollMilliseconds;
    private readonly SemaphoreSlim _deliveryLock = new(1, 1);
    private CancellationTokenSource _stop;
    private Task _poll;

    internal StandInRfcServer(IReadOnlyDictionary<string, string> settings, SAPRfcRuntimeSettings runtime,
        ITransactionalRfcHandler<SAPRfcRuntime> tRfc, List<(string, Func<CalledFunction<SAPRfcRuntime>, Aff<SAPRfcRuntime, Unit>>)> handlers,
        Func<EitherAsync<RfcError, IConnection>> connect, Action<RfcServerStateChange> stateListener,
        Action<ConnectionAttributes, RfcErrorInfo> errorListener)
    {
        (_runtime, _tRfc, _handlers, _connect, _stateListener, _errorListener) = (runtime, tRfc, handlers, connect, stateListener, errorListener);
        _attributes = new ConnectionAttributes(settings.GetValueOrDefault("sysId", ""));
        var folder = settings.GetValueOrDefault(SapStandIn.IDocFolderKey);
        IDocFolder = string.IsNullOrWhiteSpace(folder) ? null : SapStandIn.ResolvePath(folder);
        _pollMilliseconds = int.TryParse(settings.GetValueOrDefault(SapStandIn.PollIntervalKey), out var ms) ? ms : 1000;
    }

    private string IDocFolder { get; }
    private RfcServerState State { get; set; } = RfcServerState.Initial;

    /// <summary>
    /// Start always succeeds here once the done and error folders exist, while the library's server
    /// registers at an SAP gateway, which can fail.
    /// </summary>
    public EitherAsync<RfcError, Unit> Start()
    {
        if (State == RfcServerState.Running) return RightAsync<RfcError, Unit>(unit);
        SetState(RfcServerState.Starting);
        foreach (var sub in IDocFolder == null ? System.Array.Empty<string>() : new[] { "done", "error" })
            Directory.CreateDirectory(Path.Combine(IDocFolder, sub));
        _stop = new CancellationTokenSource();
        if (IDocFolder != null && _pollMilliseconds > 0) _poll = Task.Run(() => Poll(_stop.Token));
        SetState(RfcServerState.Running);
        return RightAsync<RfcError, Unit>(unit);
    }

    public EitherAsync<RfcError, Unit> Stop() => StopAsync().ToAsync();

    private async Task<Either<RfcError, Unit>> StopAsync()
    {
        if (State != RfcServerState.Running) return unit;
        SetState(RfcServerState.Stopping);
        _stop.Cancel();
        if (_poll != null) await _poll;
        SetState(RfcServerState.Stopped);
        return unit;
    }

    public void Dispose() => StopAsync().GetAwaiter().GetResult();

    private async Task Poll(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try { await DeliverPendingAsync(); }
            catch (Exception e) { _runtime.Logger?.LogException(e, "IDoc delivery failed"); }
            await Task.Delay(_pollMilliseconds, stop).ContinueWith(_ => { });
        }
    }

    /// <summary>Delivers every *.json file now in the folder, in name order (files written in the last 2 s that don't parse yet wait).</summary>
    private async Task<IReadOnlyList<IDocDeliveryResult>> DeliverPendingAsync()
    {
        var results = new List<IDocDeliveryResult>();
        if (IDocFolder == null || State != RfcServerState.Running) return results;
        await _deliveryLock.WaitAsync();
        try
        {
            foreach (var file in Directory.GetFiles(IDocFolder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                JObject json;
                try { json = JObject.Parse(File.ReadAllText(file)); }
                catch (Exception e) when (e is IOException or Newtonsoft.Json.JsonException
                                          && DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < TimeSpan.FromSeconds(2)) { continue; }
                catch (Newtonsoft.Json.JsonException e) { json = new JObject { ["invalid"] = e.Message }; }
                results.Add(await Deliver(file, json));
            }
            return results;
        }
        finally { _deliveryLock.Release(); }
    }

    private async Task<IDocDeliveryResult> Deliver(string file, JObject json)
    {
        var name = Path.GetFileName(file);
        var tid = (string)json["TransactionId"] ?? Guid.NewGuid().ToString("N")[..24].ToUpperInvariant();
        var handle = new ServerCallHandle(tid);
        var rt = SAPRfcRuntime.New(_runtime);
        (RfcError Error, RfcRc Rc) Step(Func<IRfcHandle, string, Eff<SAPRfcRuntime, RfcRc>> step, string stepName)
        {
            try
            {
                var fin = step(handle, tid).Run(rt);
                if (fin.IsFail) return (RfcError.From((Error)fin), RfcRc.RFC_EXTERNAL_FAILURE);
                var rc = (RfcRc)fin;
                return (rc is RfcRc.RFC_OK or RfcRc.RFC_EXECUTED ? null : new RfcError(rc, $"{stepName} of {tid} answered {rc}"), rc);
            }
            catch (Exception e) { return (new RfcError(RfcRc.RFC_EXTERNAL_FAILURE, $"{stepName} of {tid} failed: {e.Message}"), RfcRc.RFC_EXTERNAL_FAILURE); }
        }

        var error = json["invalid"] != null ? new RfcError(RfcRc.RFC_INVALID_PARAMETER, $"not valid JSON: {json["invalid"]}")
            : json["IDOC_CONTROL_REC_40"] is not JArray { Count: > 0 } ? new RfcError(RfcRc.RFC_INVALID_PARAMETER, $"{name} holds no IDOC_CONTROL_REC_40 records")
            : _tRfc == null || _handlers.Count == 0 ? new RfcError(RfcRc.RFC_NOT_FOUND, "No transactional RFC handler or function handler registered")
            : null;
        if (error == null)
        {
            var check = Step(_tRfc.OnCheck, "OnCheck");
            error = check.Error;
            if (error == null && check.Rc != RfcRc.RFC_EXECUTED)
            {
                foreach (var (function, handler) in _handlers)
                {
                    try
                    {
                        var fin = await handler(new CalledFunction<SAPRfcRuntime>(handle, BuildFunction(function, json), tid, _connect)).Run(rt);
                        if (fin.IsFail) error = RfcError.From((Error)fin);
                    }
                    catch (Exception e) { error = new RfcError(RfcRc.RFC_EXTERNAL_FAILURE, $"{function} failed: {e.Message}"); }
                    if (error != null) break;
                }
                error ??= Step(_tRfc.OnCommit, "OnCommit").Error;
                if (error != null && Step(_tRfc.OnRollback, "OnRollback").Error is { } rollbackError) Fail(rollbackError, name);
            }
        }
        var committed = error == null;
        error ??= Step(_tRfc.OnConfirm, "OnConfirm").Error;
        if (error != null) Fail(error, name);
        File.Move(file, Path.Combine(IDocFolder, committed ? "done" : "error", name), true);
        var result = new IDocDeliveryResult(name, tid, committed, error?.Message);
        SapStandIn.Record(result);
        return result;
    }

    private DataContainer BuildFunction(string name, JObject json)
    {
        var function = new DataContainer(name, _runtime.FieldMapper);
        foreach (var table in json.Properties().Where(p => p.Value is JArray))
            foreach (var record in table.Value.OfType<JObject>())
            {
                var row = function.TableOf(table.Name).Row();
                foreach (var field in record.Properties()) row.Fields[field.Name] = field.Value.ToString();
            }
        return function;
    }

    private RfcError Fail(RfcError error, string what)
    {
        var info = new RfcErrorInfo(error.Code, error.Key, $"IDoc delivery ({what}): {error.Message}");
        _runtime.Logger?.LogError(info.Message, info);
        _errorListener?.Invoke(_attributes, info);
        return error;
    }

    private void SetState(RfcServerState state)
    {
        var change = new RfcServerStateChange(State, state);
        State = state;
        _runtime.Logger?.LogDebug("RFC server state changed", change);
        _stateListener?.Invoke(change);
    }

    private sealed record ServerCallHandle(string TransactionId) : IRfcHandle;
}
