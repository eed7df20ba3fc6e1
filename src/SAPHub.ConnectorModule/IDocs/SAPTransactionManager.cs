using System.Collections.Concurrent;
using Garrodex.YaNco;
using LanguageExt;
using static LanguageExt.Prelude;

namespace SAPHub.ConnectorModule.IDocs;

/// <summary>
/// Keeps the state and the extracted data of the transactional RFC calls by transaction id.
/// </summary>
public interface ISAPTransactionManager
{
    Eff<TransactionStateRecord> GetOrAddTransaction(string transactionId);
    Eff<TransactionStateRecord> GetTransaction(string transactionId);
    Eff<Unit> RollbackTransaction(string transactionId);
    Eff<Unit> RemoveTransaction(string transactionId);
}

/// <summary>
/// Holds the transactions in memory for the life of the connector.
/// </summary>
public class InMemorySAPTransactionManager : ISAPTransactionManager
{
    private readonly ConcurrentDictionary<string, TransactionStateRecord> _transactions = new();

    public Eff<TransactionStateRecord> GetOrAddTransaction(string transactionId)
        => Eff(() => _transactions.GetOrAdd(transactionId, id => new TransactionStateRecord(id) { State = TransactionState.Created }));

    public Eff<TransactionStateRecord> GetTransaction(string transactionId)
        => _transactions.TryGetValue(transactionId, out var transaction)
            ? SuccessEff(transaction)
            : FailEff<TransactionStateRecord>(RfcError.Error($"Transaction {transactionId} is unknown", RfcRc.RFC_NOT_FOUND));

    /// <summary>
    /// Rolls a known transaction back: its extracted data is dropped and a later commit of it
    /// fails.
    /// </summary>
    public Eff<Unit> RollbackTransaction(string transactionId)
        => GetTransaction(transactionId).Map(transaction =>
        {
            transaction.ExtractedData = HashMap<string, ExtractedIDocData>();
            transaction.State = TransactionState.RolledBack;
            return unit;
        });

    /// <summary>
    /// Forgets a transaction; an unknown one is already forgotten.
    /// </summary>
    public Eff<Unit> RemoveTransaction(string transactionId)
        => Eff(() => { _transactions.TryRemove(transactionId, out _); return unit; });
}
