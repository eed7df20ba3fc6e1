/*
 * Holds one transaction's id, state and extracted IDoc data, keyed by data type.
 */
using LanguageExt;

namespace SAPHub.ConnectorModule.IDocs;

public class TransactionStateRecord
{
    public TransactionStateRecord(string transactionId)
    {
        TransactionId = transactionId;
    }

    public TransactionState State { get; set; }

    public HashMap<string, ExtractedIDocData> ExtractedData { get; set; }

    public string TransactionId { get; }


    public Unit AddExtractedData(ExtractedIDocData data)
    {
        // Adding a second item with the same DataType replaces the first.
        ExtractedData = ExtractedData.AddOrUpdate(data.DataType, _ => data, () => data);
        return Unit.Default;
    }
}
