/*
 * Decides whether an incoming IDoc carries HR object data and, if so, turns it into one update
 * record per object. ExtractIDocData takes each top-level E1PLOGI segment as an object header and
 * maps its child segments to dated records through the shared segment-to-structure table. The
 * records are grouped by record type into updates that span their validity. Header and child
 * results are combined with Traverse, so one mapping error fails the whole extraction rather than
 * dropping a single object.
 */
using System;
using System.Linq;
using LanguageExt;
using Garrodex.YaNco;
using Microsoft.Extensions.Caching.Memory;
using SAPHub.ConnectorModule.IDocs;
using SAPHub.Models.HRObjects;

namespace SAPHub.ConnectorModule.IDocs.HRObjects
{
    /// <summary>
    /// Declares the segment table; segment-to-structure resolution and field mapping come from the
    /// base class.
    /// </summary>
    public class HRObjectIDocExtractor: IDocDataExtractorBase
    {
        /// <summary>
        /// Tag stored on every ExtractedIDocData result so consumers can tell HR object payloads
        /// from other extracted data.
        /// </summary>
        public const string DataType = "HRObjects";

        /// <summary>
        /// The cache is only handed to the base class; this class keeps no state of its own beyond
        /// the static segment table.
        /// </summary>
        public HRObjectIDocExtractor(IMemoryCache memoryCache)
        :base(memoryCache)
        {
        }

        /// <summary>
        /// Maps segment type names to the structure names that the base class resolves; several
        /// segment types can share one structure, as both action segments do.
        /// </summary>
        private static readonly HashMap<string, string> _segmentMapping = Prelude.HashMap(
            ("HRPADRC3", "ZP2X_ACTION"),
            ("ZHRP2AB_PA", "ZP2X_ACTION"),
            ("ZHRP2AE_ORGA", "ZP2X_ORGASSIGN"),
            ("ZHRP2A_PADRC", "ZP2X_PERSONAL"),
            ("ZHRP2AF_OTYPE", "ZP2X_OBJECT"),
            ("ZHRP2AG_OBJID", "ZP2X_OBJECT"),
            ("E1PLOGI", "E1PLOGI")
        );

        /// <summary>
        /// Exactly two message/IDoc type pairs are accepted; every other combination, including
        /// unknown message types, returns false.
        /// </summary>
        public override bool CanExtractIDoc(IDocControlRecord controlRecord)
        {
            // A null control record is treated as "not extractable" instead of throwing.
            if(controlRecord != null)
                switch (controlRecord.MessageType)
                {
                    // Both message type and IDoc type must match; a known message type that
                    // arrives with a different IDoc type is rejected.
                    case "ZP2X_PERSONAL" when controlRecord.IDocType == "ZP2X_PERSONAL01":
                    // Falls through to the same return as the personal case, so either pair is
                    // extractable.
                    case "ZP2X_OBJECT" when controlRecord.IDocType == "ZP2X_OBJECT01":
                        return true;
                }

            // Reached for a null record, an unmatched message type, or a matching message type
            // whose IDoc type guard failed.
            return false;
        }

        /// <summary>
        /// Each root segment (E1PLOGI) heads one object: plan variant, object type, object id, update
        /// type and test flag. Its child segments become that object's dated records, grouped into
        /// one update per record type that spans their validity.
        /// </summary>
        public override EitherAsync<RfcError, ExtractedIDocData> ExtractIDocData(IConnection connection, IDocRecord iDoc)
            => GetSegmentToTypeMapping().Bind(mapping => iDoc.GetSegmentsOfParent(0)
                    .Filter(segment => segment.Segment == "E1PLOGI")
                    .Map(header =>
                        from objectHeader in header.MapSegment(connection, mapping, s =>
                            from planVariant in s.GetField<string>("PLVAR")
                            from objectType in s.GetField<string>("OTYPE")
                            from objectId in s.GetField<string>("OBJID")
                            from updateType in s.GetField<string>("OPERA")
                            from testMode in s.GetField<bool>("PROOF")
                            select (PlanVariant: planVariant, ObjectType: objectType, ObjectId: objectId, UpdateType: updateType, TestMode: testMode))
                        from records in iDoc.GetSegmentsOfParent(header.SegmentNumber)
                            .MapSegments(connection, mapping, (s, record) => MapRecord(mapping[record.Segment], s))
                        select new HRObjectUpdateRecord(objectHeader.PlanVariant, objectHeader.ObjectType, objectHeader.ObjectId,
                            objectHeader.UpdateType, objectHeader.TestMode,
                            Update<PersonActionRecord>(records).Concat(Update<PersonOrgAssignment>(records))
                                .Concat(Update<PersonDataRecord>(records)).Concat(Update<ObjectDescriptionRecord>(records)).ToArray()))
                    .Traverse(x => x))
                .Map(records => new ExtractedIDocData(DataType, records.Cast<object>().ToArray()));

        /// <summary>
        /// Chooses the record shape by structure name, not segment name, so both action segments go
        /// through the ZP2X_ACTION branch. Each field read can fail, and the first failure
        /// short-circuits to an RfcError. An unlisted structure yields an RFC_NOT_FOUND error
        /// instead of throwing.
        /// </summary>
        private static Either<RfcError, TimeDependentObjectRecord> MapRecord(string structureName, IStructure s)
            => structureName switch
            {
                "ZP2X_ACTION" =>
                    from begin in s.GetField<DateTime>("BEGDA")
                    from end in s.GetField<DateTime>("ENDDA")
                    from action in s.GetField<string>("MASSN")
                    from status in s.GetField<char>("STAT2")
                    select (TimeDependentObjectRecord)new PersonActionRecord(begin, end, action, status),
                "ZP2X_ORGASSIGN" =>
                    from begin in s.GetField<DateTime>("BEGDA")
                    from end in s.GetField<DateTime>("ENDDA")
                    from employeeGroup in s.GetField<string>("PERSG")
                    from employeeSubGroup in s.GetField<string>("PERSK")
                    from companyCode in s.GetField<string>("BUKRS")
                    from plant in s.GetField<string>("WERKS")
                    from costCenter in s.GetField<string>("KOSTL")
                    from orgUnitId in s.GetField<string>("ORGEH")
                    select (TimeDependentObjectRecord)new PersonOrgAssignment(begin, end, employeeGroup, employeeSubGroup,
                        companyCode, plant, costCenter, orgUnitId),
                "ZP2X_PERSONAL" =>
                    from begin in s.GetField<DateTime>("BEGDA")
                    from end in s.GetField<DateTime>("ENDDA")
                    from lastName in s.GetField<string>("NACHN")
                    from firstName in s.GetField<string>("VORNA")
                    select (TimeDependentObjectRecord)new PersonDataRecord(begin, end, lastName, firstName),
                "ZP2X_OBJECT" =>
                    from begin in s.GetField<DateTime>("BEGDA")
                    from end in s.GetField<DateTime>("ENDDA")
                    from language in s.GetField<string>("LANGU")
                    from shortName in s.GetField<string>("SHORT")
                    from name in s.GetField<string>("STEXT")
                    select (TimeDependentObjectRecord)new ObjectDescriptionRecord(begin, end, language, shortName, name),
                _ => RfcError.Error("No record type defined for structure " + structureName, RfcRc.RFC_NOT_FOUND)
            };

        /// <summary>
        /// Produces zero or one update for record type T, so types absent from an object add
        /// nothing to its update list.
        /// </summary>
        private static IEnumerable<TimeDependentObjectRecord> Update<T>(Seq<TimeDependentObjectRecord> records)
            where T : TimeDependentObjectRecord
        {
            // OfType filters by runtime type, so only records built as T by MapRecord land here.
            var values = records.OfType<T>().ToArray();
            // The span runs from the earliest start to the latest end. For example, records valid
            // from day 1 to 4 and from day 5 to 9 give one update covering day 1 to 9, even if the
            // records leave gaps.
            if (values.Length > 0)
                yield return new TimeDependentUpdateRecord<T>(values.Min(v => v.StartDate), values.Max(v => v.EndDate), values);
        }

        /// <summary>
        /// Supplies the mapping the base class uses; ExtractIDocData reads it through
        /// GetSegmentToTypeMapping.
        /// </summary>
        protected override EitherAsync<RfcError, HashMap<string, string>> BuildSegmentToTypeMapping()
        {
            // The static table converts implicitly to a successful EitherAsync, so this step never
            // fails.
            return _segmentMapping;
        }
    }
}
