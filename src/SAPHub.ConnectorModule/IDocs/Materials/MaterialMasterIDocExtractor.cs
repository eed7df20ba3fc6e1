using Garrodex.YaNco;
using LanguageExt;
using Microsoft.Extensions.Caching.Memory;
using SAPHub.Models.Materials;

namespace SAPHub.ConnectorModule.IDocs.Materials;

/// <summary>
/// Turns a material master IDoc (message type MATMAS) into one MaterialMasterRecord per client
/// segment, with its descriptions and plant data from the child segments.
/// </summary>
public class MaterialMasterIDocExtractor : IDocDataExtractorBase
{
    public const string DataType = "MaterialMaster";

    private static readonly HashMap<string, string> _segmentMapping = Prelude.HashMap(
        ("E1MARAM", "E1MARAM"),
        ("E1MAKTM", "E1MAKTM"),
        ("E1MARCM", "E1MARCM")
    );

    public MaterialMasterIDocExtractor(IMemoryCache memoryCache)
        : base(memoryCache)
    {
    }

    public override bool CanExtractIDoc(IDocControlRecord controlRecord) => controlRecord?.MessageType == "MATMAS";

    public override EitherAsync<RfcError, ExtractedIDocData> ExtractIDocData(IConnection connection, IDocRecord iDoc)
        => GetSegmentToTypeMapping().Bind(mapping => iDoc.GetSegmentsOfParent(0)
                .Filter(segment => segment.Segment == "E1MARAM")
                .Map(client =>
                    from clientData in client.MapSegment(connection, mapping, s =>
                        from materialNo in s.GetField<string>("MATNR")
                        from unit in s.GetField<string>("MEINS")
                        select (MaterialNo: materialNo, Unit: unit))
                    from descriptions in iDoc.GetSegmentsOfParent(client.SegmentNumber).Filter(s => s.Segment == "E1MAKTM")
                        .MapSegments(connection, mapping, s =>
                            from language in s.GetField<string>("SPRAS")
                            from description in s.GetField<string>("MAKTX")
                            select new DescriptionData(language, description))
                    from plants in iDoc.GetSegmentsOfParent(client.SegmentNumber).Filter(s => s.Segment == "E1MARCM")
                        .MapSegments(connection, mapping, s =>
                            from plant in s.GetField<string>("WERKS")
                            from purchasingGroup in s.GetField<string>("EKGRP")
                            select new PlantData(plant, purchasingGroup))
                    select new MaterialMasterRecord(clientData.MaterialNo, new ClientData(clientData.Unit),
                        descriptions.ToArray(), plants.ToArray()))
                .Traverse(x => x))
            .Map(records => new ExtractedIDocData(DataType, records.Cast<object>().ToArray()));

    protected override EitherAsync<RfcError, HashMap<string, string>> BuildSegmentToTypeMapping()
    {
        return _segmentMapping;
    }
}
