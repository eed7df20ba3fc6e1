using System.Collections.Generic;
using System.Linq;

namespace SAPHub.ConnectorModule.IDocs;

public partial record IDocRecord
{
    /// <summary>
    /// Reads control records and data records from IDocFields and returns a collection of IDocRecord
    /// </summary>
    /// <param name="idocFields">Stream of DocFields</param>
    public static IEnumerable<IDocRecord> Parse(IDocFields idocFields)
    {
        var controlRecords = idocFields.ControlRecords;
        // Data records are grouped by IDoc number so each control record finds its segments in one
        // lookup.
        var dataRecords = idocFields.DataRecords.GroupBy(f => f.IDocNo)
            .ToDictionary(g => g.Key, g => g.ToArray());
        
        foreach (var controlRecord in controlRecords)
        {
            // A control record without data records is skipped; later IDocs are still returned.
            if (!dataRecords.ContainsKey(controlRecord.IDocNo))
                continue;

            yield return ParseIDoc(controlRecord, dataRecords[controlRecord.IDocNo]);
        }

    }
}
