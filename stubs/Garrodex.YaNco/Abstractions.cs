// Stand-in replacement for Garrodex.YaNco: written from this project's callers only; the interfaces and small types the callers name.
using LanguageExt;
using LanguageExt.Effects.Traits;

namespace Garrodex.YaNco;

/// <summary>Logger the RFC layer writes to (the connector implements it with RfcLoggingAdapter).</summary>
public interface ILogger
{
    void LogException(Exception exception, string message);
    void LogException(Exception exception);
    void LogTrace(string message, object data);
    void LogError(string message, object data);
    void LogDebug(string message, object data);
    void LogTrace(string message);
    void LogDebug(string message);
    void LogError(string message);
}

public interface IRfcHandle { }
public interface IDataContainerHandle { }
public interface IFunctionDescriptionHandle { }
public interface IRfcServerHandle { }

/// <summary>Fields, structures and tables of a function or structure. Values are ABAP character data, converted by the runtime's IFieldMapper.</summary>
public interface IDataContainer
{
    Either<RfcError, Unit> SetField<T>(string name, T value);
    Either<RfcError, T> GetField<T>(string name);
    Either<RfcError, IStructure> GetStructure(string name);
    Either<RfcError, ITable> GetTable(string name);
}

public interface IStructure : IDataContainer, IDisposable
{
    /// <summary>Splits fixed-width data (e.g. IDoc segment data) into the structure's fields by its layout.</summary>
    Either<RfcError, Unit> SetFromString(string content);
}

public interface ITable
{
    IEnumerable<IStructure> Rows { get; }
    Either<RfcError, IStructure> AppendRow();
}

public interface IFunction : IDataContainer
{
    string Name { get; }
}

public interface IConnection : IDisposable
{
    EitherAsync<RfcError, IFunction> CreateFunction(string name);
    EitherAsync<RfcError, Unit> InvokeFunction(IFunction function);
    EitherAsync<RfcError, IStructure> CreateStructure(string typeName);
}

public interface IRfcContext : IDisposable
{
    EitherAsync<RfcError, TResult> CallFunction<TResult>(string functionName,
        Func<Either<RfcError, IFunction>, Either<RfcError, TResult>> Output);

    EitherAsync<RfcError, TResult> CallFunction<TResult>(string functionName,
        Func<Either<RfcError, IFunction>, Either<RfcError, IFunction>> Input,
        Func<Either<RfcError, IFunction>, Either<RfcError, TResult>> Output);
}

public interface ITransactionalRfcHandler<RT> where RT : struct, HasCancel<RT>
{
    Eff<RT, RfcRc> OnCheck(IRfcHandle rfcHandle, string transactionId);
    Eff<RT, RfcRc> OnCommit(IRfcHandle rfcHandle, string transactionId);
    Eff<RT, RfcRc> OnRollback(IRfcHandle rfcHandle, string transactionId);
    Eff<RT, RfcRc> OnConfirm(IRfcHandle rfcHandle, string transactionId);
}

public interface IRfcServer<RT> : IDisposable where RT : struct, HasCancel<RT>
{
    EitherAsync<RfcError, Unit> Start();
    EitherAsync<RfcError, Unit> Stop();
}

public enum RfcServerState { Initial, Starting, Running, Broken, Stopping, Stopped }

public record RfcServerStateChange(RfcServerState OldState, RfcServerState NewState);

public record ConnectionAttributes(string SystemId);
