/*
 * Answers the four transactional RFC callbacks for inbound IDocs by resolving an
 * ISAPTransactionManager, and for commit an IIDocProcessingQueue, from a fresh SimpleInjector
 * async scope on each call. Check registers the transaction id, commit validates its state and
 * then queues and processes its extracted data, rollback marks it rolled back, and confirm removes
 * it. Every callback passes failures on unchanged through MapFail.
 */
using LanguageExt;
using LanguageExt.Common;
using Garrodex.YaNco;
using Garrodex.YaNco.Live;
using Microsoft.Extensions.Logging;
using SimpleInjector;
using SimpleInjector.Lifestyles;
using static LanguageExt.Prelude;

namespace SAPHub.ConnectorModule.IDocs;

public class SimpleInjectorTransactionalRfcHandler : ITransactionalRfcHandler<SAPRfcRuntime>
{
    private readonly Container _container;
    private readonly ILogger<SimpleInjectorTransactionalRfcHandler> _logger;

    public SimpleInjectorTransactionalRfcHandler(
        ILogger<SimpleInjectorTransactionalRfcHandler> logger,
        Container container)
    {
        _logger = logger;
        _container = container;
    }


    public Eff<SAPRfcRuntime, RfcRc> OnCheck(IRfcHandle rfcHandle, string transactionId)
    {
        // Each callback opens its own scope, so scoped services are resolved inside it rather than
        // shared between calls.
        using var scope = AsyncScopedLifestyle.BeginScope(_container);
        var transactionManager = scope.GetInstance<ISAPTransactionManager>();

        // GetOrAddTransaction lets a repeated check for the same id reuse the existing record; any
        // success becomes RFC_OK.
        return transactionManager.GetOrAddTransaction(transactionId)
            .Select(_ => RfcRc.RFC_OK)
            .MapFail(e => e);
    }

    public Eff<SAPRfcRuntime, RfcRc> OnCommit(IRfcHandle rfcHandle, string transactionId)
    {
        using var scope = AsyncScopedLifestyle.BeginScope(_container);
        var transactionManager = scope.GetInstance<ISAPTransactionManager>();
        var queue = scope.GetInstance<IIDocProcessingQueue>();

        // The steps run in sequence. If the lookup or the state check fails, nothing is enqueued
        // and processing never starts. Committed and AwaitingConfirmation are allowed too, so a
        // commit arriving after the state has moved on still passes the check.
        return (
            from tx in transactionManager.GetTransaction(transactionId)
            from checkedState in CheckTransaction(tx, nameof(TransactionState.AwaitingCommit),
                TransactionState.AwaitingCommit,
                TransactionState.Committed, TransactionState.AwaitingConfirmation)
            from enqueued in queue.EnqueueIDocData(tx.ExtractedData)
            from processed in queue.ExecuteProcessing()
            select RfcRc.RFC_OK)
            .MapFail(e => e);
    }

    /// <summary>
    /// Fails with RFC_EXTERNAL_FAILURE when the transaction's state matches none of allowedStates.
    /// expectedState is used only in the error message.
    /// </summary>
    private static Eff<RfcRc> CheckTransaction(
        TransactionStateRecord transaction,
        string expectedState,
        params TransactionState[] allowedStates)
    {
        if (allowedStates.All(state => transaction.State != state))
            return FailEff<RfcRc>(RfcError.Error(
                $"Transaction {transaction.TransactionId} is in state {transaction.State} but should be in state {expectedState}",
                RfcRc.RFC_EXTERNAL_FAILURE));
        return SuccessEff(RfcRc.RFC_OK);
    }

    public Eff<SAPRfcRuntime, RfcRc> OnRollback(IRfcHandle rfcHandle, string transactionId)
    {
        using var scope = AsyncScopedLifestyle.BeginScope(_container);
        var transactionManager = scope.GetInstance<ISAPTransactionManager>();

        // Rollback marks the known transaction rolled back instead of removing it, and fails for an
        // unknown id.
        return transactionManager.GetTransaction(transactionId)
            .SelectMany(_ =>
                    transactionManager.RollbackTransaction(transactionId), (_, _) => RfcRc.RFC_OK)
            .MapFail(e => e);
    }

    public Eff<SAPRfcRuntime, RfcRc> OnConfirm(IRfcHandle rfcHandle, string transactionId)
    {
        using var scope = AsyncScopedLifestyle.BeginScope(_container);
        var transactionManager = scope.GetInstance<ISAPTransactionManager>();


        // Confirm removes the record without checking its state first.
        return transactionManager.RemoveTransaction(transactionId)
            .Map(_ => RfcRc.RFC_OK)
            .MapFail(e => e);
    }
}
