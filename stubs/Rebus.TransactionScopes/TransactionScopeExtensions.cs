// Stand-in replacement for the Rebus.TransactionScopes package (not served here), written from
// this project's callers: outgoing messages go out only when the ambient transaction commits.
using System.Transactions;
using Rebus.Transport;

namespace Rebus.TransactionScopes;

public static class TransactionScopeExtensions
{
    /// <summary>
    /// Collects the messages that the bus sends from now on in this async flow, and sends them when
    /// the ambient transaction commits; a rollback discards them.
    /// </summary>
    public static void EnlistRebus(this TransactionScope scope)
    {
        var transaction = Transaction.Current ?? throw new InvalidOperationException("No ambient transaction to enlist in");
        var rebusScope = new RebusTransactionScope();
        transaction.EnlistVolatile(new RebusEnlistment(rebusScope), EnlistmentOptions.None);
    }

    private class RebusEnlistment(RebusTransactionScope rebusScope) : IEnlistmentNotification
    {
        public void Prepare(PreparingEnlistment preparingEnlistment)
        {
            try
            {
                rebusScope.Complete();
                preparingEnlistment.Prepared();
            }
            catch (Exception exception)
            {
                preparingEnlistment.ForceRollback(exception);
            }
            finally
            {
                rebusScope.Dispose();
            }
        }

        public void Commit(Enlistment enlistment) => enlistment.Done();

        public void Rollback(Enlistment enlistment)
        {
            rebusScope.Dispose();
            enlistment.Done();
        }

        public void InDoubt(Enlistment enlistment) => enlistment.Done();
    }
}
