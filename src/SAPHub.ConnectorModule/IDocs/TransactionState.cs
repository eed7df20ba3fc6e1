/*
 * Lists transaction lifecycle states, each pinned to a fixed integer value.
 */
namespace SAPHub.ConnectorModule.IDocs;

public enum TransactionState
{
    Created = 0,
    Executed = 1,
    Committed = 2,
    RolledBack = 3,
    AwaitingCommit = 4,
    AwaitingConfirmation = 5
}
