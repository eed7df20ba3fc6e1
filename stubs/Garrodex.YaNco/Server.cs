// Stand-in replacement for Garrodex.YaNco: written from this project's callers only; the RFC server, which receives
// IDoc files from the SAP stand-in's folder through the transactional RFC handler.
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
    private ITransactionalRfcHandler<SAPRfcRuntime> _transactionalRfcHandler;
    private Action<RfcRuntimeConfigurer<SAPRfcRuntime>> _configureRuntime;
    private Action<RfcServerClientConfigurer<SAPRfcRuntime>> _configureClient;
    private Action<RfcServerStateChange> _stateListener;
    private Action<ConnectionAttributes, RfcErrorInfo> _errorListener;

    public ServerBuilder(IReadOnlyDictionary<string, string> settings) =>
        _settings = settings.ToDictionary(kv => kv.Key, kv => kv.Value);

    public ServerBuilder WithTransactionalRfc(ITransactionalRfcHandler<SAPRfcRuntime> handler) => With(() => _transactionalRfcHandler = handler);

    public ServerBuilder ConfigureRuntime(Action<RfcRuntimeConfigurer<SAPRfcRuntime>> configure) => With(() => _configureRuntime += configure);

    /// <summary>The client connection the server's function handlers use (CalledFunction.UseConnection); configure registers the handlers.</summary>
    public ServerBuilder WithClientConnection(IReadOnlyDictionary<string, string> settings, Action<RfcServerClientConfigurer<SAPRfcRuntime>> configure) =>
        With(() =>
        {
            _clientSettings = settings.ToDictionary(kv => kv.Key, kv => kv.Value);
            _configureClient += configure;
        });

    public ServerBuilder WithServerStateListener(Action<RfcServerStateChange> listener) => With(() => _stateListener += listener);

    public ServerBuilder WithServerErrorListener(Action<ConnectionAttributes, RfcErrorInfo> listener) => With(() => _errorListener += listener);

    public EitherAsync<RfcError, IRfcServer<SAPRfcRuntime>> Build()
    {
        var runtime = RfcRuntimeConfigurer<SAPRfcRuntime>.Build(_configureRuntime);
        var client = new RfcServerClientConfigurer<SAPRfcRuntime>();
        _configureClient?.Invoke(client);
        var clientSettings = _clientSettings ?? _settings;
        return SapStandIn.For(_settings)
            .Map(standIn => (IRfcServer<SAPRfcRuntime>)new StandInRfcServer(_settings, runtime, _transactionalRfcHandler,
                client.Handlers, () => ConnectionBuilder.Open(clientSettings, runtime).ToAsync(), _stateListener, _errorListener))
            .ToAsync();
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
    /// <summary>Builds and starts the server; throws when either fails.</summary>
    public static async Task<IRfcServer<RT>> StartOrException<RT>(this EitherAsync<RfcError, IRfcServer<RT>> server)
        where RT : struct, HasCancel<RT>
    {
        var started = await server.Bind(s => s.Start().Map(_ => s)).ToEither();
        return started.Match(s => s, e => throw new InvalidOperationException($"RFC server could not be started: {e.Message}"));
    }
}

/// <summary>A function called on the server: its data, the tRFC transaction id, and the server's client connection.</summary>
public class CalledFunction<RT> where RT : struct, HasCancel<RT>
{
    private readonly Func<EitherAsync<RfcError, IConnection>> _connect;

    internal CalledFunction(IRfcHandle rfcHandle, IFunction function, string transactionId, Func<EitherAsync<RfcError, IConnection>> connect)
    {
        RfcHandle = rfcHandle;
        Function = function;
        TransactionId = transactionId;
        _connect = connect;
    }

    public IRfcHandle RfcHandle { get; }
    public IFunction Function { get; }
    public string TransactionId { get; }

    /// <summary>Opens the client connection, runs use on it and closes it.</summary>
    public EitherAsync<RfcError, T> UseConnection<T>(Func<IConnection, EitherAsync<RfcError, T>> use) =>
        _connect().Use(c => c.Bind(use));

    public FunctionInput<RT, TInput> Input<TInput>(Func<Either<RfcError, IFunction>, Either<RfcError, TInput>> input) =>
        new(() => input(Right<RfcError, IFunction>(Function)));
}

public class FunctionInput<RT, TInput> where RT : struct, HasCancel<RT>
{
    private readonly Func<Either<RfcError, TInput>> _input;
    internal FunctionInput(Func<Either<RfcError, TInput>> input) => _input = input;

    public FunctionProcessed<RT, TOutput> Process<TOutput>(Func<TInput, EitherAsync<RfcError, TOutput>> process) =>
        new(AffMaybe<RT, TOutput>(async _ => ToFin(await _input().ToAsync().Bind(process).ToEither())));

    public FunctionProcessed<RT, TOutput> Process<TOutput>(Func<TInput, Either<RfcError, TOutput>> process) =>
        new(AffMaybe<RT, TOutput>(_ => ValueTask.FromResult(ToFin(_input().Bind(process)))));

    public FunctionProcessed<RT, TOutput> Process<TOutput>(Func<TInput, Aff<RT, TOutput>> process) =>
        new(AffMaybe<RT, TInput>(_ => ValueTask.FromResult(ToFin(_input()))).Bind(process));

    private static Fin<T> ToFin<T>(Either<RfcError, T> result) => result.Match(Fin<T>.Succ, e => Fin<T>.Fail(e.Error));
}

public class FunctionProcessed<RT, TOutput> where RT : struct, HasCancel<RT>
{
    private readonly Aff<RT, TOutput> _processed;
    internal FunctionProcessed(Aff<RT, TOutput> processed) => _processed = processed;

    /// <summary>The function sends nothing back (as with IDoc inbound).</summary>
    public Aff<RT, Unit> NoReply() => _processed.Map(_ => unit);
}

/// <summary>
/// The RFC server on the SAP stand-in. While running it polls the folder named by standin_idocs and delivers each *.json
/// IDoc file through the transactional RFC sequence: OnCheck, the registered function handler(s) with the tables of
/// IDOC_INBOUND_ASYNCHRONOUS, OnCommit, OnConfirm; OnRollback when the call or the commit fails. The file then moves to
/// done/ or error/.
/// </summary>
public sealed class StandInRfcServer : IRfcServer<SAPRfcRuntime>, IRfcServerHandle
{
    private readonly SAPRfcRuntimeSettings _runtime;
    private readonly ITransactionalRfcHandler<SAPRfcRuntime> _tRfc;
    private readonly IReadOnlyList<(string Name, Func<CalledFunction<SAPRfcRuntime>, Aff<SAPRfcRuntime, Unit>> Handler)> _handlers;
    private readonly Func<EitherAsync<RfcError, IConnection>> _connect;
    private readonly Action<RfcServerStateChange> _stateListener;
    private readonly Action<ConnectionAttributes, RfcErrorInfo> _errorListener;
    private readonly ConnectionAttributes _attributes;
    private readonly int _pollMilliseconds;
    private readonly SemaphoreSlim _deliveryLock = new(1, 1);
    private CancellationTokenSource _stop;
    private Task _poll;

    internal StandInRfcServer(IReadOnlyDictionary<string, string> settings, SAPRfcRuntimeSettings runtime,
        ITransactionalRfcHandler<SAPRfcRuntime> tRfc,
        IReadOnlyList<(string, Func<CalledFunction<SAPRfcRuntime>, Aff<SAPRfcRuntime, Unit>>)> handlers,
        Func<EitherAsync<RfcError, IConnection>> connect,
        Action<RfcServerStateChange> stateListener, Action<ConnectionAttributes, RfcErrorInfo> errorListener)
    {
        _runtime = runtime;
        _tRfc = tRfc;
        _handlers = handlers;
        _connect = connect;
        _stateListener = stateListener;
        _errorListener = errorListener;
        _attributes = new ConnectionAttributes(settings.GetValueOrDefault("sysId", ""));
        IDocFolder = settings.TryGetValue(SapStandIn.IDocFolderKey, out var folder) && !string.IsNullOrWhiteSpace(folder)
            ? SapStandIn.ResolvePath(folder) : null;
        _pollMilliseconds = int.TryParse(settings.GetValueOrDefault(SapStandIn.PollIntervalKey), out var ms) ? ms : 1000;
    }

    /// <summary>The folder IDoc files are delivered from (null when none is set).</summary>
    public string IDocFolder { get; }
    public RfcServerState State { get; private set; } = RfcServerState.Initial;
    public IEnumerable<string> FunctionNames => _handlers.Select(h => h.Name);

    public EitherAsync<RfcError, Unit> Start()
    {
        if (State == RfcServerState.Running) return RightAsync<RfcError, Unit>(unit);
        SetState(RfcServerState.Starting);
        try
        {
            if (IDocFolder != null)
                foreach (var sub in new[] { "done", "error" })
                    Directory.CreateDirectory(Path.Combine(IDocFolder, sub));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            SetState(RfcServerState.Broken);
            return Report(new RfcError(RfcRc.RFC_COMMUNICATION_FAILURE, $"IDoc folder {IDocFolder}: {e.Message}"), "start");
        }
        _stop = new CancellationTokenSource();
        if (IDocFolder != null && _pollMilliseconds > 0) _poll = Task.Run(() => Poll(_stop.Token));
        SetState(RfcServerState.Running);
        SapStandIn.Register(this, true);
        return RightAsync<RfcError, Unit>(unit);
    }

    public EitherAsync<RfcError, Unit> Stop() => StopAsync().ToAsync();

    private async Task<Either<RfcError, Unit>> StopAsync()
    {
        if (State != RfcServerState.Running) return unit;
        SetState(RfcServerState.Stopping);
        SapStandIn.Register(this, false);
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
            try
            {
                await DeliverPendingAsync();
                await Task.Delay(_pollMilliseconds, stop);
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { _runtime.Logger.LogException(e, "IDoc delivery failed"); }
        }
    }

    /// <summary>Delivers every *.json file now waiting in the folder, oldest name first.</summary>
    public async Task<IReadOnlyList<IDocDeliveryResult>> DeliverPendingAsync()
    {
        if (IDocFolder == null || State != RfcServerState.Running) return System.Array.Empty<IDocDeliveryResult>();
        await _deliveryLock.WaitAsync();
        try
        {
            var results = new List<IDocDeliveryResult>();
            foreach (var file in Directory.GetFiles(IDocFolder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
                if (await DeliverFileAsync(file) is { } result) results.Add(result);
            return results;
        }
        finally { _deliveryLock.Release(); }
    }

    private async Task<IDocDeliveryResult> DeliverFileAsync(string file)
    {
        JObject json;
        try { json = JObject.Parse(File.ReadAllText(file)); }
        catch (Exception e) when (e is IOException or Newtonsoft.Json.JsonException
                                  && DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < TimeSpan.FromSeconds(2))
        {
            return null; // still being written: taken on the next round
        }
        catch (Newtonsoft.Json.JsonException e) { json = new JObject { ["invalid"] = e.Message }; }

        var tid = (string)json["TransactionId"] ?? Guid.NewGuid().ToString("N")[..24].ToUpperInvariant();
        var (committed, error) = await RunTransaction(Path.GetFileName(file), tid, json);
        var target = Path.Combine(IDocFolder, committed ? "done" : "error", Path.GetFileName(file));
        File.Move(file, target, true);
        var result = new IDocDeliveryResult(Path.GetFileName(file), tid, committed, error?.Message);
        SapStandIn.Record(result);
        return result;
    }

    private async Task<(bool Committed, RfcError Error)> RunTransaction(string file, string tid, JObject json)
    {
        var handle = new ServerCallHandle(tid);
        var rt = SAPRfcRuntime.New(_runtime);
        var invalid = json["invalid"] != null
            ? new RfcError(RfcRc.RFC_INVALID_PARAMETER, $"{file} is not valid JSON: {json["invalid"]}")
            : json["IDOC_CONTROL_REC_40"] is not JArray { Count: > 0 }
                ? new RfcError(RfcRc.RFC_INVALID_PARAMETER, $"{file} holds no IDOC_CONTROL_REC_40 records")
                : _tRfc == null || _handlers.Count == 0
                    ? new RfcError(RfcRc.RFC_NOT_FOUND, "No transactional RFC handler or function handler is registered")
                    : null;
        if (invalid != null) return (false, Fail(invalid, file));

        var check = Step(_tRfc.OnCheck, "OnCheck", handle, tid, rt);
        if (check.IsLeft) return (false, Fail(Left(check), file));
        if (check == RfcRc.RFC_EXECUTED) return (true, Confirm());

        foreach (var (name, handler) in _handlers)
        {
            var called = new CalledFunction<SAPRfcRuntime>(handle, BuildFunction(name, json), tid, _connect);
            Fin<Unit> fin;
            try { fin = await handler(called).Run(rt); }
            catch (Exception e) { fin = Fin<Unit>.Fail(Error.New(e)); }
            if (fin.IsFail) return (false, RollBack(fin.Match(_ => null, RfcError.From), $"{name} of {file}"));
        }

        var commit = Step(_tRfc.OnCommit, "OnCommit", handle, tid, rt);
        return commit.IsLeft ? (false, RollBack(Left(commit), file)) : (true, Confirm());

        RfcError Confirm() => Step(_tRfc.OnConfirm, "OnConfirm", handle, tid, rt).Match(_ => null, e => Fail(e, file));

        RfcError RollBack(RfcError e, string what)
        {
            Fail(e, what);
            Step(_tRfc.OnRollback, "OnRollback", handle, tid, rt).IfLeft(r => Fail(r, file));
            return e;
        }
    }

    private static RfcError Left(Either<RfcError, RfcRc> e) => e.Match(_ => null, l => l);

    private static Either<RfcError, RfcRc> Step(Func<IRfcHandle, string, Eff<SAPRfcRuntime, RfcRc>> step, string name,
        IRfcHandle handle, string tid, SAPRfcRuntime rt)
    {
        try
        {
            return step(handle, tid).Run(rt).Match(
                rc => rc is RfcRc.RFC_OK or RfcRc.RFC_EXECUTED
                    ? Right<RfcError, RfcRc>(rc)
                    : new RfcError(rc, $"{name} of transaction {tid} answered {rc}"),
                e => RfcError.From(e));
        }
        catch (Exception e)
        {
            return new RfcError(RfcRc.RFC_EXTERNAL_FAILURE, $"{name} of transaction {tid} failed: {e.Message}");
        }
    }

    private DataContainer BuildFunction(string name, JObject json)
    {
        var function = new DataContainer(name, _runtime.FieldMapper);
        foreach (var table in json.Properties().Where(p => p.Value is JArray))
        {
            var rows = function.TableOf(table.Name);
            foreach (var record in table.Value.OfType<JObject>())
            {
                var row = rows.Row();
                foreach (var field in record.Properties()) row.Fields[field.Name] = field.Value.ToString();
            }
        }
        return function;
    }

    private RfcError Fail(RfcError error, string what)
    {
        var info = new RfcErrorInfo(error.Code, error.Key, $"IDoc delivery ({what}): {error.Message}");
        _runtime.Logger.LogError(info.Message, info);
        _errorListener?.Invoke(_attributes, info);
        return error;
    }

    private EitherAsync<RfcError, Unit> Report(RfcError error, string what) => LeftAsync<RfcError, Unit>(Fail(error, what));

    private void SetState(RfcServerState state)
    {
        var change = new RfcServerStateChange(State, state);
        State = state;
        _runtime.Logger.LogDebug("RFC server state changed", change);
        _stateListener?.Invoke(change);
    }

    private sealed record ServerCallHandle(string TransactionId) : IRfcHandle;
}
