/*
 * Maps IDoc data records onto SAP RFC structures and finds records by segment, all inside
 * EitherAsync, so the first missing mapping or RFC failure stops the chain with an RfcError. A
 * segment-to-type map picks the structure name for each record. The structure is created on the
 * connection, wrapped in Use, filled from the record's raw string data and then handed to the
 * caller's mapping function. The lookup methods use the reverse type-to-segment map.
 */
using Garrodex.YaNco;

using LanguageExt;

namespace SAPHub.ConnectorModule.IDocs;

public static class IDocExtensions
{
    /// <summary>
    /// This overload also passes the record to the mapper, so it can read record fields beyond the
    /// structure contents.
    /// </summary>
    public static EitherAsync<RfcError,T> MapSegment<T>(this IDocDataRecord data, IConnection connection,
        HashMap<string, string> segment2Type, Func<IStructure, IDocDataRecord, Either<RfcError, T>> mapFunc)
    {
        // An unmapped segment fails with RFC_NOT_FOUND before any structure is created on the
        // connection.
        var typeName = segment2Type.Find(data.Segment).ToEither(
            RfcError.Error("No type name defined for segment "+data.Segment, RfcRc.RFC_NOT_FOUND)).ToAsync();

        return typeName.SelectMany(Use, (_, r) => r);

        // SetFromString must succeed before mapFunc runs, so the mapper only ever sees a filled
        // structure. A failure in either step becomes the result.
        EitherAsync<RfcError,T> Use(string structureName)
            => connection.CreateStructure(structureName)
                .Use(h => h
                    .Bind(i => i.SetFromString(data.Data).ToAsync())
                    .SelectMany(_ => h.Bind(i => mapFunc(i, data).ToAsync()), (_, r) => r));
    }

    /// <summary>
    /// This overload is for mappers that need only the filled structure.
    /// </summary>
    public static EitherAsync<RfcError,T> MapSegment<T>(this IDocDataRecord data, IConnection connection,
        HashMap<string, string> segment2Type, Func<IStructure, Either<RfcError, T>> mapFunc)
    {

        var typeName = segment2Type.Find(data.Segment).ToEither(
            RfcError.Error("No type name defined for segment "+data.Segment, RfcRc.RFC_NOT_FOUND)).ToAsync();

        return typeName.SelectMany(Use, (_,r) => r);

        EitherAsync<RfcError,T> Use(string structureName)
            => connection.CreateStructure(structureName)
                .Use(s => s
                    .Bind(i => i.SetFromString(data.Data).ToAsync())
                    .SelectMany(_ => s.Bind(i => mapFunc(i).ToAsync()), (_, r) => r));
    }

    /// <summary>
    /// Traverse merges the per-record results, so a single failing record makes the whole sequence
    /// an error.
    /// </summary>
    public static EitherAsync<RfcError,Seq<T>> MapSegments<T>(this Seq<IDocDataRecord> data, IConnection connection,
        HashMap<string, string> segment2Type, Func<IStructure, IDocDataRecord, Either<RfcError, T>> mapFunc)
            => data.Map(h => h.MapSegment(connection, segment2Type, mapFunc))
                .Traverse(h => h);

    public static EitherAsync<RfcError,Seq<T>> MapSegments<T>(this Seq<IDocDataRecord> data, IConnection connection,
        HashMap<string, string> segment2Type, Func<IStructure, Either<RfcError, T>> mapFunc)
        => data.Map(h => h.MapSegment(connection, segment2Type, mapFunc))
            .Traverse(h => h);


    /// <summary>
    ///     A required segment must be present. Returns an <see cref="RfcError"/> if the segment is not present.
    /// </summary>
    public static EitherAsync<RfcError, IDocDataRecord> FindRequiredSegment(this Seq<IDocDataRecord> records,
        string typeName, HashMap<string, string> type2Segment)
        => type2Segment.Find(typeName)
            .ToEither(RfcError.Error("No segment name defined for type " + typeName, RfcRc.RFC_NOT_FOUND)).ToAsync()
            .SelectMany(s => records.Find(h => h.Segment == s)
                .ToEither(RfcError.Error("No data record for segment " + s, RfcRc.RFC_NOT_FOUND))
                .ToAsync(),
                (_, r) => r);

    /// <summary>
    /// With a null parentNo, every record of the segment is kept. With parentNo 3, only records
    /// whose ParentSegment is 3 are kept. No match gives an empty Seq, not an error.
    /// </summary>
    public static EitherAsync<RfcError, Seq<IDocDataRecord>> FindSegments(this Seq<IDocDataRecord> records,
        string typeName, HashMap<string, string> type2Segment, int? parentNo = null)
        => type2Segment.Find(typeName)
            .ToEither(RfcError.Error("No segment name defined for type " + typeName, RfcRc.RFC_NOT_FOUND)).ToAsync()
            .Select(s => (SegmentName: s, Data: records.Where(h => h.Segment == s && (parentNo is null || h.ParentSegment == parentNo))))
            .Select(h => h.Data);
}
