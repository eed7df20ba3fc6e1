/*
 * Applies HR master-data change notifications to the local employee and organization-unit tables.
 * Handle reads a JSON array of update records from the message's data-bus attachment and drops
 * test records and any plan variant other than "01". It then creates or finds an Employee ("P") or
 * OrganizationUnit ("O") and passes each time-dependent collection to TimeDependDataUpdate, which
 * edits the entity's list in place and returns deleted/created counts for logging. All tracked
 * changes from one message are saved by a single SaveChangesAsync after the loop.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Rebus.Bus;
using Rebus.Extensions;
using Rebus.Handlers;
using Rebus.Pipeline;
using SAPHub.AppDb;
using SAPHub.AppDb.Model;
using SAPHub.Models.HRObjects;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace SAPHub.ControllerModule.EventHandlers;

/// <summary>
/// Rebus handler for HRObjectUpdateEvent, constructed with the bus (for data-bus access), the
/// application data store, the current message context and a logger.
/// </summary>
internal class HRObjectUpdateEventHandler : IHandleMessages<CalmeRia.Messages.Notifications.HRObjectUpdateEvent>
{

    private readonly IBus _bus;
    private readonly IAppData _appData;
    private readonly IMessageContext _messageContext;
    private readonly ILogger _logger;

    public HRObjectUpdateEventHandler(
        IBus bus,
        IAppData appData,
        IMessageContext messageContext,
        ILogger logger)
    {
        _bus = bus;
        _appData = appData;
        _messageContext = messageContext;
        _logger = logger;
    }

    public async Task Handle(CalmeRia.Messages.Notifications.HRObjectUpdateEvent message)
    {

        // The record array travels as a data-bus attachment rather than in the message body, and
        // the stream is disposed when Handle returns.
        await using var data = await _bus.Advanced.DataBus.OpenRead(message.AttachmentId);

        var updateRecords = await JsonSerializer.DeserializeAsync<HRObjectUpdateRecord[]>(data);
        // This token belongs to the message being handled and is passed to every repository call
        // and to the final save.
        var cancellationToken = _messageContext.GetCancellationToken();

        // A JSON literal null ends handling before anything is added or saved.
        if(updateRecords is null) return;
        foreach (var updateRecord in updateRecords)
        {
            if (updateRecord.TestMode)
            {
                _logger.LogWarning("Discarding test HR update for object {objectType}/{objectId}",
                    updateRecord.ObjectType, updateRecord.ObjectId);
                continue;
            }

            // The variant is compared as an exact string, so any other value, null included, is
            // skipped.
            if (updateRecord.PlanVariant != "01")
            {
                _logger.LogWarning(
                    "Discarding Plan variant {variant} HR update for object {objectType}/{objectId} - only plan variant 01 is supported.",
                    updateRecord.PlanVariant, updateRecord.ObjectType, updateRecord.ObjectId);
                continue;
            }

            // Only "P" (employee) and "O" (org unit) are handled; every other object type falls to
            // default.
            switch (updateRecord.ObjectType)
            {
                case "P":
                    _logger.LogDebug("Processing updates for EmployeeNo {objectId}", updateRecord.ObjectId);
                    var employeeRepository = _appData.For<Employee>();
                    var employeeEntity = await employeeRepository.GetByIdAsync(updateRecord.ObjectId, cancellationToken);

                    // Upsert: an unknown id gets a new entity holding only its key, and the
                    // time-dependent rows below are then attached to it.
                    if (employeeEntity is null)
                    {
                        employeeEntity = new Employee() { EmployeeNo = updateRecord.ObjectId };
                        await employeeRepository.AddAsync(employeeEntity, cancellationToken);
                        _logger.LogTrace("added Employee {objectId}", updateRecord.ObjectId);
                    }

                    // Stamped for every processed record, even when no time-dependent rows change.
                    employeeEntity.LastUpdate = DateTime.UtcNow;

                    // Each call selects from updateRecord.Data only the blocks whose generic type
                    // matches its record type, so the three calls work on separate slices of the
                    // same record.
                    var managedPropsResult = await TimeDependDataUpdate(updateRecord,
                        employeeEntity, x => x.PersonData,
                        (EmployeePersonData personData, PersonDataRecord update) =>
                        {
                            personData.FirstName = update.FirstName;
                            personData.LastName = update.LastName;
                        });
                    _logger.LogTrace("Employee {objectId}: Processed {recordName}s: {deleted} deleted, {created} created",
                        updateRecord.ObjectId, nameof(PersonDataRecord), managedPropsResult.deleted, managedPropsResult.created);

                    managedPropsResult = await TimeDependDataUpdate(updateRecord,
                        employeeEntity, x => x.ActionData,
                        (EmployeeActionData actionData, PersonActionRecord update) =>
                        {
                            actionData.Action = update.Action;
                            actionData.Status = update.Status;
                        });
                    _logger.LogTrace("Employee {objectId}: Processed {recordName}s: {deleted} deleted, {created} created",
                        updateRecord.ObjectId, nameof(PersonActionRecord), managedPropsResult.deleted, managedPropsResult.created);

                    managedPropsResult = await TimeDependDataUpdate(updateRecord,
                        employeeEntity, x => x.OrgData,
                        (EmployeeOrgData orgData, PersonOrgAssignment update) =>
                        {
                            // Empty or whitespace-only SAP fields are stored as null rather than
                            // as blank strings.
                            orgData.CompanyCode = string.IsNullOrWhiteSpace(update.CompanyCode) ? null : update.CompanyCode;
                            orgData.CostCenter = string.IsNullOrWhiteSpace(update.CostCenter) ? null : update.CostCenter;
                            orgData.EmployeeGroup = string.IsNullOrWhiteSpace(update.EmployeeGroup) ? null : update.EmployeeGroup;
                            orgData.EmployeeSubGroup = string.IsNullOrWhiteSpace(update.EmployeeSubGroup) ? null : update.EmployeeSubGroup;
                            orgData.Plant = string.IsNullOrWhiteSpace(update.Plant) ? null : update.Plant;
                            orgData.OrgUnitId = string.IsNullOrWhiteSpace(update.OrgUnitId) ? null : update.OrgUnitId;
                        });
                    _logger.LogTrace("Employee {objectId}: Processed {recordName}s: {deleted} deleted, {created} created",
                        updateRecord.ObjectId, nameof(PersonOrgAssignment), managedPropsResult.deleted, managedPropsResult.created);

                    break;
                case "O":
                    _logger.LogDebug("Processing updates for OrgUnit {objectId}", updateRecord.ObjectId);

                    var orgRepository = _appData.For<OrganizationUnit>();
                    var orgEntity =
                        await orgRepository.GetByIdAsync(updateRecord.ObjectId, cancellationToken);

                    if (orgEntity is null)
                    {
                        orgEntity = new OrganizationUnit() {OrgId = updateRecord.ObjectId};
                        await orgRepository.AddAsync(orgEntity, cancellationToken);
                        _logger.LogTrace("added OrgUnit {objectId}", updateRecord.ObjectId);
                    }

                    orgEntity.LastUpdate = DateTime.UtcNow;

                    var orgPropsResult = await TimeDependDataUpdate(updateRecord,
                        orgEntity, x => x.Names,
                        (OrgUnitName descriptionData, ObjectDescriptionRecord update) =>
                        {
                            descriptionData.Language = update.Language;
                            descriptionData.ShortName = update.ShortName;
                            descriptionData.Name = update.Name;
                        });
                    _logger.LogTrace("OrgUnit {objectId}: Processed {recordName}s: {deleted} deleted, {created} created",
                        updateRecord.ObjectId, nameof(ObjectDescriptionRecord), orgPropsResult.deleted, orgPropsResult.created);
                    break;
                default:
                    // Inside the switch, continue moves straight to the next record in the
                    // foreach.
                    continue;
            }
        }

        // Nothing from the batch is written by this handler before this call, so an exception
        // earlier in the loop stops the whole message from being saved here.
        await _appData.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Patches time dependent data
    /// </summary>
    private async Task<(int deleted, int created)>
        TimeDependDataUpdate<TUpdateData, TEntity, TProperty>(
            HRObjectUpdateRecord updateRecord, TEntity entity, Expression<Func<TEntity, IEnumerable<TProperty>>> propertyExpression,
            Action<TProperty, TUpdateData> mapper)
        where TUpdateData : TimeDependentObjectRecord
        where TEntity : class
        where TProperty : class, ITimeDependentData, new()
    {

        // The generic argument TUpdateData selects which blocks of the mixed Data list apply to
        // this collection.
        var allUpdates = updateRecord.Data
            .Where(x => x is TimeDependentUpdateRecord<TUpdateData>)
            .Cast<TimeDependentUpdateRecord<TUpdateData>>().ToArray();

        // The expression is compiled to read the collection from the entity; the same expression
        // is then handed to LoadCollectionAsync.
        var properties = propertyExpression.Compile().Invoke(entity);

        // Only a List can be cleared and edited in place; any other collection type leaves the
        // entity untouched and reports (0, 0).
        if(properties is not List<TProperty> managedProperties)
            return (0,0);

        await _appData.LoadCollectionAsync<TEntity, TProperty>(entity, propertyExpression);
        var created = 0;
        var deleted = 0;
        // Update type "I" replaces the whole history: every existing row is removed and counted as
        // deleted before the new blocks are applied.
        if (updateRecord.UpdateType == "I")
        {
            deleted += managedProperties.Count;
            managedProperties.Clear();
        }

        foreach (var dataUpdate in allUpdates)
        {
            // End dates are inclusive days, so the block ends on the last tick of its end day; an
            // end day equal to DateTime.MaxValue's day is treated as open-ended and kept as
            // MaxValue, which would otherwise overflow when a day is added.
            var updateEndDate = dataUpdate.EndDate.Date == DateTime.MaxValue.Date
                ? DateTime.MaxValue :
                dataUpdate.EndDate + TimeSpan.FromDays(1) - TimeSpan.FromTicks(1);

            // Only rows lying wholly inside the block's start-to-end span are removed; a row
            // starting before StartDate or ending after the block end is kept. For example, a
            // block spanning days 1 to 10 removes a row covering days 3 to 5 but not one covering
            // days 8 to 12.
            deleted += managedProperties.RemoveAll(x => x.FromId >= dataUpdate.StartDate.Ticks &&
                                                        x.ToId <= updateEndDate.Ticks);

            foreach (var update in dataUpdate.Values)
            {

                var itemEndDate = update.EndDate.Date == DateTime.MaxValue.Date
                    ? DateTime.MaxValue :
                    update.EndDate + TimeSpan.FromDays(1) - TimeSpan.FromTicks(1);

                // FromId and ToId hold the tick values of ValidFrom and ValidTo, giving the same
                // bounds the removal above compares against.
                var newRecord = new TProperty()
                {
                    FromId = update.StartDate.Ticks,
                    ValidFrom = update.StartDate,
                    ToId = itemEndDate.Ticks,
                    ValidTo = itemEndDate
                };
                // The mapper copies only the type-specific fields; validity bounds are already set
                // here and must not be overwritten by it.
                mapper(newRecord, update);

                managedProperties.Add(newRecord);
                created++;
            }

        }

        // These counts are used only by the caller's trace logs.
        return (deleted, created);
    }
}
