using Garrodex.YaNco;
using Garrodex.YaNco.Live;
using LanguageExt;
using Microsoft.Extensions.Logging;
using static LanguageExt.Prelude;

namespace SAPHub.ConnectorModule.IDocs;

public partial class SAPIDocServer
{
    /// <summary>
    /// Reads the control and data records from the tables of the inbound IDoc call.
    /// </summary>
    private static Either<RfcError, (Seq<IDocControlRecord> Controls, Seq<IDocDataRecord> Data)> ReadIDocRecords(
        Either<RfcError, IFunction> function)
        => from controls in function.MapTable("IDOC_CONTROL_REC_40", row =>
               from docNumber in row.GetField<string>("DOCNUM")
               from messageType in row.GetField<string>("MESTYP")
               from iDocType in row.GetField<string>("IDOCTYP")
               select new IDocControlRecord(docNumber, messageType, iDocType))
           from data in function.MapTable("IDOC_DATA_REC_40", row =>
               from docNumber in row.GetField<string>("DOCNUM")
               from segment in row.GetField<string>("SEGNAM")
               from segmentNumber in row.GetField<int>("SEGNUM")
               from parentSegment in row.GetField<int>("PSGNUM")
               from segmentData in row.GetField<string>("SDATA")
               select new IDocDataRecord(docNumber, segment, segmentNumber, parentSegment, segmentData))
           select (controls, data);

    /// <summary>
    /// Extracts the data of every IDoc that an extractor knows, per data type, into the call's
    /// transaction, which then awaits its commit. An IDoc that cannot be parsed fails the call;
    /// one that no extractor knows is skipped.
    /// </summary>
    private EitherAsync<RfcError, Unit> ProcessIDocRecords(CalledFunction<SAPRfcRuntime> function,
        ISAPTransactionManager transactionManager,
        (Seq<IDocControlRecord> Controls, Seq<IDocDataRecord> Data) input)
    {
        var extractors = container.GetAllInstances<IDocDataExtractorBase>().ToArray();

        EitherAsync<RfcError, Option<ExtractedIDocData>> Extract(IDocRecord iDoc)
        {
            if (iDoc is ErrorIDocRecord error)
                return LeftAsync<RfcError, Option<ExtractedIDocData>>(RfcError.Error(error.ErrorMessage, RfcRc.RFC_EXTERNAL_FAILURE));

            var extractor = extractors.FirstOrDefault(e => e.CanExtractIDoc(iDoc.Control));
            if (extractor is null)
            {
                logger.LogWarning("Skipping IDoc {docNumber} of unknown message type {messageType}", iDoc.Control.DocNumber, iDoc.Control.MessageType);
                return RightAsync<RfcError, Option<ExtractedIDocData>>(None);
            }

            return function.UseConnection(connection => extractor.ExtractIDocData(connection, iDoc)).Map(Some);
        }

        return IDocRecord.ParseIDocs(input.Controls, input.Data).ToSeq()
            .Map(Extract)
            .Traverse(x => x)
            .Bind(extracted => transactionManager.GetTransaction(function.TransactionId).Run().ToEither()
                .MapLeft(e => RfcError.Error(e.Message, RfcRc.RFC_NOT_FOUND)).ToAsync()
                .Map(transaction =>
                {
                    extracted.Somes()
                        .GroupBy(data => data.DataType)
                        .Iter(group => transaction.AddExtractedData(
                            new ExtractedIDocData(group.Key, group.SelectMany(data => data.Records).ToArray())));
                    transaction.State = TransactionState.AwaitingCommit;
                    return unit;
                }));
    }
}
