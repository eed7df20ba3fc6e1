/*
 * Matches each control record to the data records with its document number, yielding, in
 * control-record order, a parsed record or an error record when none match.
 */
using System.Collections.Generic;
using System.Linq;

namespace SAPHub.ConnectorModule.IDocs;

public partial record IDocRecord
{
    public static IEnumerable<IDocRecord> ParseIDocs(
        IEnumerable<IDocControlRecord> iDocControlRecords,
        IEnumerable<IDocDataRecord> iDocDataRecords)
    {
        // Built once, on first enumeration, so each control record finds its data records by
        // number without rescanning.
        var iDocRecordsByIDocNumber = iDocDataRecords
            .GroupBy(x => x.DocNumber)
            .ToDictionary(g => g.Key, g => g.ToArray());

        foreach (var iDocControlRecord in iDocControlRecords)
        {
            if (!iDocRecordsByIDocNumber.ContainsKey(iDocControlRecord.DocNumber))
            {
                yield return new ErrorIDocRecord(iDocControlRecord, 
                    $"Data IDocs with id={iDocControlRecord.DocNumber} does not exist.");
                continue;
            }
            
            yield return ParseIDoc(iDocControlRecord, iDocRecordsByIDocNumber[iDocControlRecord.DocNumber]);
        }
    }
}
