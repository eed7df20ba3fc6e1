/*
 * Positional record that carries one HR object update request together with its time-dependent
 * data entries.
 */
namespace SAPHub.Models.HRObjects;

public record HRObjectUpdateRecord(string PlanVariant, string ObjectType, string ObjectId, string UpdateType,
    bool TestMode, IEnumerable<TimeDependentObjectRecord> Data);
