/*
 * Handles material master change notifications by reading a JSON array of material records from
 * the message's data-bus attachment. For each record it looks the material up by number and adds a
 * new MaterialMaster when none exists; only MaterialNo is set on the new entity.
 */
using System.Text.Json;
using Rebus.Bus;
using Rebus.Handlers;
using SAPHub.AppDb;
using SAPHub.AppDb.Model;
using SAPHub.Models.Materials;

namespace SAPHub.ControllerModule.EventHandlers;

internal class MaterialDataUpdateEventHandler : IHandleMessages<CalmeRia.Messages.Notifications.MaterialMasterUpdateEvent>
{

    private readonly IAppDataRepository<MaterialMaster> _repository;
    private readonly IBus _bus;

    public MaterialDataUpdateEventHandler(IAppDataRepository<MaterialMaster> repository, IBus bus)
    {
        _repository = repository;
        _bus = bus;
    }

    public async Task Handle(CalmeRia.Messages.Notifications.MaterialMasterUpdateEvent message)
    {
        await using var data = await _bus.Advanced.DataBus.OpenRead(message.AttachmentId);

        var materialRecords = await JsonSerializer.DeserializeAsync<MaterialMasterRecord[]>(data);

        // A JSON null payload ends handling with no lookups.
        if(materialRecords is null)
            return;

        foreach (var record in materialRecords)
        {
            var material = await _repository.GetByIdAsync(record.MaterialNo);

            // Existing materials are left as they are; only missing numbers are added through the
            // repository.
            if (material is null)
            {
                material = new MaterialMaster() { MaterialNo = record.MaterialNo };
                await _repository.AddAsync(material);
            }
        }
    }
}
