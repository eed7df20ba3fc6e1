using System;
using System.Linq;
using LanguageExt;
using Garrodex.YaNco;
using Garrodex.YaNco.Primitives;
using LanguageExt.UnitsOfMeasure;
using Microsoft.Extensions.Caching.Memory;
using SAPHub.ConnectorModule.IDocs;
using SAPHub.Models.HRObjects;

namespace SAPHub.ConnectorModule.IDocs.HRObjects
{
    public class HRObjectIDocExtractor: IDocDataExtractorBase
    {
        public HRObjectIDocExtractor(IMemoryCache memoryCache)
        :base(memoryCache)
        {
        }

        /// <summary>
        /// Maps segment type names to the structure names that the base class resolves; several
        /// segment types can share one structure, as both action segments do.
        /// </summary>
        private static readonly HashMap<string, string> _segmentMapping = new HashMap<string, string>(
            ("HRPADRC3", "ZP2X_ACTION"),
            ("ZHRP2AB_PA", "ZP2X_ACTION"),
            ("ZHRP2AE_ORGA", "ZP2X_ORGASSIGN"),
            ("ZHRP2A_PADRC", "ZP2X_PERSONAL"),
            ("ZHRP2AF_OTYPE", "ZP2X_OBJECT"),
            ("ZHRP2AG_OBJID", "ZP2X_OBJECT")
        );

        public override bool CanExtractIDoc(IDocControlRecord controlRecord)
        {
            // A null control record is treated as "not extractable" instead of throwing.
            if(controlRecord != null)
                switch (controlRecord.MessageType)
                {
                    // Both message type and IDoc type must match; a known message type that
                    // arrives with a different IDoc type is rejected.
                    case "ZP2X_PERSONAL" when controlRecord.IDocType == "ZP2X_PERSONAL01":
                    case "ZP2X_OBJECT" when controlRecord.IDocType == "ZP2X_OBJECT01":
                        return true;
                }

            return false;
        }

        public override EitherAsync<RfcError, ExtractedIDocData> ExtractIDocData(IConnection connection, IDocRecord iDoc)
        {
            EitherAsync<RfcError, Seq<PersonActionRecord>> FindPersonActionRecords(Seq<IDocDataRecord> docDataRecords) => FindSegments(docDataRecords, "PERA")
                .BindSeq(r =>
                {
                    var params_ = FunctionParameters.Empty;

                    ExportParameterFactory(f => f.Add("S_DATA", r.SegmentData), out var s_data);
                    params_.Add(s_data);

                    return ZP2X_STRUCTUREMAP<PersonActionRecord>(connection, params_);
                });
            

            EitherAsync<RfcError, Seq<PersonOrgAssignment>> FindPersonOrgAssignments(Seq<IDocDataRecord> docDataRecords) => FindSegments(docDataRecords, "ORGA")
                .BindSeq(r =>
                {
                    var params_ = FunctionParameters.Empty;

                    ExportParameterFactory(f => f.Add("S_DATA", r.SegmentData), out var s_data);
                    params_.Add(s_data);

                    return ZP2X_STRUCTUREMAP<PersonOrgAssignment>(connection, params_);
                });

            EitherAsync<RfcError, Seq<PersonDataRecord>> FindPersonDataRecords(Seq<IDocDataRecord> docDataRecords) => FindSegments(docDataRecords, "PADRC")
                .BindSeq(r =>
                {
                    var params_ = FunctionParameters.Empty;

                    ExportParameterFactory(f => f.Add("S_DATA", r.SegmentData), out var s_data);
                    params_.Add(s_data);

                    return ZP2X_STRUCTUREMAP<PersonDataRecord>(connection, params_);
                });

            // The first chain maps the "ORGA" segments to PersonDataRecord, but its result is
            // discarded by the following Bind; any RFC error it raises still aborts the whole
            // extraction before the actual lookups run.
            return FindSegments(iDoc.GetSegmentsOfParent(0), "ORGA")
                .BindSeq(r =>
                {
                    var params_ = FunctionParameters.Empty;

                    ExportParameterFactory(f => f.Add("S_DATA", r.SegmentData), out var s_data);
                    params_.Add(s_data);

                    return ZP2X_STRUCTUREMAP<PersonDataRecord>(connection, params_);
                })
                .Bind(r => from actions in FindPersonActionRecords(iDoc.GetSegmentsOfParent(0))
                    from orgassignments in FindPersonOrgAssignments(iDoc.GetSegmentsOfParent(0))
                    from personData in FindPersonDataRecords(iDoc.GetSegmentsOfParent(0))
                    select (Actions: actions, Orgassignments: orgassignments, PersonData: personData))
                .Select(r => new ExtractedIDocData(r.PersonData.Select(d => d with
                    {
                        IDocType = SAPConstants.EventDocType.P2X_DATA,
                        Actions = r.Actions,
                        Orgassignments = r.Orgassignments
                    })
                    .ToArray(), 
                    r.Actions, r.Orgassignments, new TimeDependentObjectRecord[]{}));


        }

        private EitherAsync<RfcError, TimeDependentObjectRecord[]> ExtractObjectIDocData(
            IConnection connection, int parent, IDocRecord iDoc)
        {
            // Keeps only records valid today, inclusive at both ends: BEGDA 2024-01-01 and ENDDA
            // 9999-12-31 pass, while ENDDA yesterday is dropped. Despite the name, duplicates are
            // not removed.
            TimeDependentObjectRecord[] FilterUniqueObjectRecords(Seq<TimeDependentObjectRecord> f) =>
                f.Filter(r => r.BEGDA <= DateTime.Today && r.ENDDA >= DateTime.Today).ToArray();
            
            return FindSegments(iDoc.GetSegmentsOfParent(parent), "PA")
                .BindSeq(r =>
                {
                    var params_ = FunctionParameters.Empty;

                    ExportParameterFactory(f => f.Add("S_DATA", r.SegmentData), out var s_data);
                    params_.Add(s_data);

                    return ZP2X_STRUCTUREMAP<TimeDependentObjectRecord>(connection, params_);
                }).Select(l => l.Select(r => r with
                {
                    IDocType = SAPConstants.EventDocType.P2X_OBJECT01,
                    @TimeDependentObjectEntry = EntryType.A
                })).Map(FilterUniqueObjectRecords);
        }

        /// <summary>
        /// Unlike ExtractObjectIDocData, this neither filters by validity date nor sets the entry
        /// type, so it returns records of every period.
        /// </summary>
        private EitherAsync<RfcError, TimeDependentObjectRecord[]> ExtractObjectIDocData2(
            IConnection connection, int parent, IDocRecord iDoc)
        {
            // The descriptions found here are not used by the return expression below.
            EitherAsync<RfcError, Seq<ObjectDescriptionRecord>> FindObjectDescription(Seq<IDocDataRecord> docDataRecords) 
                => FindSegments(docDataRecords, "ZOBJTYPTXT")
                    .BindSeq(r =>
                    {
                        var params_ = FunctionParameters.Empty;

                        ExportParameterFactory(f => f.Add("S_DATA", r.SegmentData), out var s_data);
                        params_.Add(s_data);

                        return ZP2X_STRUCTUREMAP<ObjectDescriptionRecord>(connection, params_);
                    });
            
            
            return FindSegments(iDoc.GetSegmentsOfParent(parent), "PA")
                .BindSeq(r =>
                {
                    var params_ = FunctionParameters.Empty;

                    ExportParameterFactory(f => f.Add("S_DATA", r.SegmentData), out var s_data);
                    params_.Add(s_data);

                    return ZP2X_STRUCTUREMAP<TimeDependentObjectRecord>(connection, params_);
                }).Select(l => l.Select(r => r with
                {
                    IDocType = SAPConstants.EventDocType.P2X_OBJECT01
                })).Map(l => l.ToArray());
        }

        protected override EitherAsync<RfcError, HashMap<string, string>> BuildSegmentToTypeMapping()
        {
            return _segmentMapping;
        }
    }
}
