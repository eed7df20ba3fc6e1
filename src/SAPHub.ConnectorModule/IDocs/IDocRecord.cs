/*
 * Rebuilds the segment tree of IDocs from flat control and data records, where each data record
 * names its own segment number and its parent's. ParseIDocs groups data by document number and
 * hands each control's records to ParseIDoc. ParseIDoc turns the parent links into child lists and
 * adds a node 0 that holds the top-level segments. The query methods then walk those lists,
 * looking up records by segment number.
 */
#nullable enable
using LanguageExt;

namespace SAPHub.ConnectorModule.IDocs;

public partial record IDocRecord
{
    private readonly Dictionary<int, IDocDataRecord> dataRecordsBySegment;
    private readonly Dictionary<int, IDocStructure> structureBySegment;

    public IDocRecord(IDocControlRecord controlRecord, IEnumerable<IDocStructure> structure,
        IEnumerable<IDocDataRecord> dataRecords)
    {
        Control = controlRecord;
        // ToDictionary throws on a duplicate segment number, so each data record and structure
        // entry must have a distinct one.
        dataRecordsBySegment = dataRecords.ToDictionary(b => b.SegmentNumber);
        structureBySegment = structure.ToDictionary(b => b.SegmentNo);
    }


    public IDocControlRecord Control { get; init; }

    public Seq<IDocDataRecord> Segments => dataRecordsBySegment.Values.ToSeq();

    public static IEnumerable<IDocRecord> ParseIDocs(
        (IEnumerable<IDocControlRecord> Controls, IEnumerable<IDocDataRecord> Data) iDocData)
    {
        // A null Data set counts as empty, and grouping once lets each control find its records
        // with a single lookup.
        var recordsByDocument = (iDocData.Data ?? Enumerable.Empty<IDocDataRecord>())
            .GroupBy(r => r.DocNumber)
            .ToDictionary(g => g.Key, g => g.ToArray());

        foreach (var control in iDocData.Controls ?? Enumerable.Empty<IDocControlRecord>())
        {
            // A control with no matching data still yields an IDoc, just with no segments.
            var dataRecords = recordsByDocument.TryGetValue(control.DocNumber, out var records)
                ? records
                : Array.Empty<IDocDataRecord>();

            yield return ParseIDoc(control, dataRecords);
        }
    }

    public static IDocRecord ParseIDoc(IDocControlRecord controlRecord, IEnumerable<IDocDataRecord> dataRecords)
    {
        // Reuses an array argument so the records are enumerated only once.
        var records = dataRecords as IDocDataRecord[] ?? dataRecords.ToArray();
        var segments = records
            .Select(r => (segmentNo: (int)r.SegmentNumber, parentNo: (int)r.ParentSegment)).ToList();
        var childrenByParent = segments.ToLookup(s => s.parentNo);
        var listOfRootSegmentNrs = new List<int>();

        // Besides building the node, this records every segment whose parent is 0 as a root.
        IDocStructure MapSegment((int segmentNo, int parentNo) a)
        {
            if (a.parentNo == 0)
                listOfRootSegmentNrs.Add(a.segmentNo);

            var matches = childrenByParent[a.segmentNo].Select(s => s.segmentNo).ToArray();
            return new IDocStructure(a.segmentNo, a.parentNo, matches);
        }

        // ToArray runs MapSegment on every segment now, so the root list is complete before it is
        // read below.
        var structure = segments.Select(a => MapSegment(a)).ToArray();
        return new IDocRecord(controlRecord,
            structure.Append(new IDocStructure(0, 0, listOfRootSegmentNrs.ToArray())), records);
    }

    public Seq<IDocDataRecord> GetSegmentsOfParent(int parentNo)
    {
        if (!structureBySegment.ContainsKey(parentNo))
            return Seq.empty<IDocDataRecord>();

        // An unknown parent gives an empty result.
        return structureBySegment[parentNo].Segments.Map(h => { return dataRecordsBySegment[h]; }).ToSeq();
    }

    public Seq<IDocDataRecord> GetSegmentsBelowParent(int parentNo)
    {
        return segments(parentNo).ToSeq();
    }

    private IEnumerable<IDocDataRecord> segments(int parentNo)
    {
        if (!structureBySegment.ContainsKey(parentNo))
            return Seq.empty<IDocDataRecord>();

        var childRecords = structureBySegment[parentNo].Segments;

        // All direct children come first, then each child's descendants: if 0 has children 1 and
        // 2, and 1 has child 3, the order is 1, 2, 3.
        return childRecords.Map(h => dataRecordsBySegment[h])
            .Concat(childRecords.SelectMany(h => segments(h)));
    }
}

public record IDocStructure(int SegmentNo, int ParentNo, int[] Segments)
{
}
