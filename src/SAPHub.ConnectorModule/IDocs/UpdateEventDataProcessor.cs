using System.Text.Json;
using CalmeRia.Messages.Notifications;
using LanguageExt;
using LanguageExt.Common;
using Rebus.Bus;
using SAPHub.Bus;
using SAPHub.ConnectorModule.IDocs.HRObjects;
using SAPHub.ConnectorModule.IDocs.Materials;
using SAPHub.Models.HRObjects;
using SAPHub.Models.Materials;
using static LanguageExt.Prelude;

namespace SAPHub.ConnectorModule.IDocs;

/// <summary>
/// Writes the records of one data type into a data-bus attachment and tells the controller of it
/// with the update event.
/// </summary>
public abstract class UpdateEventDataProcessor<TRecord, TEvent> : IIDocDataProcessor where TEvent : IHasAttachment, new()
{
    private readonly IBus _bus;
    private readonly string _dataType;

    protected UpdateEventDataProcessor(IBus bus, string dataType)
    {
        _bus = bus;
        _dataType = dataType;
    }

    public bool CanProcessIDocData(string dataType) => dataType == _dataType;

    public EitherAsync<Error, Unit> ProcessData(ExtractedIDocData data, CancellationToken cancellationToken)
        => TryAsync(async () =>
        {
            using var stream = new MemoryStream();
            await JsonSerializer.SerializeAsync(stream, data.Records.Cast<TRecord>().ToArray(), cancellationToken: cancellationToken);
            stream.Position = 0;
            var attachment = await _bus.Advanced.DataBus.CreateAttachment(stream);
            await _bus.Advanced.Routing.Send(QueueNames.Controller, new TEvent { AttachmentId = attachment.Id });
            return unit;
        }).ToEither();
}

public class HRObjectUpdateDataProcessor(IBus bus)
    : UpdateEventDataProcessor<HRObjectUpdateRecord, HRObjectUpdateEvent>(bus, HRObjectIDocExtractor.DataType);

public class MaterialMasterUpdateDataProcessor(IBus bus)
    : UpdateEventDataProcessor<MaterialMasterRecord, MaterialMasterUpdateEvent>(bus, MaterialMasterIDocExtractor.DataType);
