using System;

using System.Text.Json.Serialization;

namespace SAPHub.Models.HRObjects;

/// <summary>
/// Represents a record of time-dependent object data, including a start and end date.
/// </summary>
/// <remarks>This record is typically used to model entities whose attributes or state are valid only within a
/// specific date range. Derived types may specify a more precise equality contract if additional semantic constraints
/// are required. All date values are represented as <see cref="DateTime"/>.</remarks>
/// <param name="StartDate">The date and time at which the object becomes valid.</param>
/// <param name="EndDate">The date and time at which the object ceases to be valid.</param>
[JsonDerivedType(typeof(ObjectDescriptionRecord), "objectDescription")]
[JsonDerivedType(typeof(PersonOrgAssignment), "personOrgAssignment")]
[JsonDerivedType(typeof(PersonDataRecord), "personData")]
[JsonDerivedType(typeof(PersonActionRecord), "actionData")]
[JsonDerivedType(typeof(TimeDependentUpdateRecord<ObjectDescriptionRecord>), "objectDescriptionUpdate")]
[JsonDerivedType(typeof(TimeDependentUpdateRecord<PersonOrgAssignment>), "personOrgAssignmentUpdate")]
[JsonDerivedType(typeof(TimeDependentUpdateRecord<PersonDataRecord>), "personDataUpdate")]
[JsonDerivedType(typeof(TimeDependentUpdateRecord<PersonActionRecord>), "personActionUpdate")]
public record TimeDependentObjectRecord(DateTime StartDate, DateTime EndDate);

/// <summary>
/// Represents an update containing a set of values that are valid for a specific time period.
/// </summary>
/// <remarks>This record is typically used to encapsulate a collection of values that are only applicable within a
/// defined start and end date, making it suitable for scenarios such as temporal data synchronization or versioned
/// updates.</remarks>
/// <typeparam name="TData">The type of the values contained in the update record.</typeparam>
/// <param name="StartDate">The start date and time for which the values are valid.</param>
/// <param name="EndDate">The end date and time until which the values are valid.</param>
/// <param name="Values">An array of values that are valid during the specified time period. Cannot be null.</param>
public record TimeDependentUpdateRecord<TData>(DateTime StartDate, DateTime EndDate, TData[] Values)
    : TimeDependentObjectRecord(StartDate, EndDate);

/// <summary>
/// Represents an object description that is valid for a specific time period, along with language-specific naming
/// information.
/// </summary>
/// <remarks>Use this record to model descriptive metadata that changes over time or across languages, such as
/// display names in different locales. All properties are required.</remarks>
/// <param name="Language">The language code indicating the language of the name and short name. Uses SAP Language Codes. Cannot be null.</param>
/// <param name="ShortName">The abbreviated name of the object in the specified language. Cannot be null.</param>
/// <param name="Name">The full name of the object in the specified language. Cannot be null.</param>
public record ObjectDescriptionRecord(DateTime StartDate, DateTime EndDate, string Language, string ShortName, string Name) : TimeDependentObjectRecord(StartDate, EndDate);

/// <summary>
/// Represents organizational assignment attributes for a specific person within a defined time period.
/// </summary>
/// <remarks>Use this record to associate a person with their organizational placement, including employee group,
/// subgroup, company code, plant, cost center, and organizational unit. This is typically used in HR systems to track
/// assignments over time. All properties except the inherited time period are required.</remarks>
/// <param name="EmployeeGroup">The employee group to which the person is assigned. Cannot be null.</param>
/// <param name="EmployeeSubGroup">The employee sub-group to which the person is assigned. Cannot be null.</param>
/// <param name="CompanyCode">The company code associated with the person's assignment. Cannot be null.</param>
/// <param name="Plant">The plant code associated with the person's assignment. Cannot be null.</param>
/// <param name="CostCenter">The cost center to which the person is assigned. Cannot be null.</param>
/// <param name="OrgUnitId">The organizational unit identifier for the person's assignment. Cannot be null.</param>
public record PersonOrgAssignment(DateTime StartDate, DateTime EndDate, string EmployeeGroup, string EmployeeSubGroup, string CompanyCode, string Plant, string CostCenter, string OrgUnitId) : TimeDependentObjectRecord(StartDate, EndDate);

/// <summary>
/// Represents a person's personal data for a specific time period.
/// </summary>
/// <remarks>Use this record to associate a person with a time range and store their last and first names. The
/// start and end timestamps define the validity period of the data, which can be useful for historical or time-bound
/// records.</remarks>
/// <param name="LastName">The last name of the person represented by this data record. Cannot be null.</param>
/// <param name="FirstName">The first name of the person represented by this data record. Cannot be null.</param>
public record PersonDataRecord(DateTime StartDate, DateTime EndDate, string LastName, string FirstName) : TimeDependentObjectRecord(StartDate, EndDate);

/// <summary>
/// Represents an action taken on a person, including the action type and its status within a specified time
/// range.
/// </summary>
/// <remarks>Use this record to track actions performed on persons over time. All timestamps are represented in
/// DateTime format. This type is suitable for logging, auditing, or workflow tracking scenarios where both the
/// temporal context and action details are important.</remarks>
/// <param name="Action">The name or identifier of the action taken on the person. Cannot be null.</param>
/// <param name="Status">A character representing the status of the action. The meaning of this value depends on the application
/// context.</param>
public record PersonActionRecord(DateTime StartDate, DateTime EndDate, string Action, char Status) : TimeDependentObjectRecord(StartDate, EndDate);

/// <summary>
/// Represents an unused record that is intentionally left blank.
/// </summary>
/// <remarks>This record type is used to represent a placeholder or unused time period, with both start and end
/// dates set to <see cref="DateTime.MinValue"/>.</remarks>
public record UnusedTimeDependentObjectRecord() : TimeDependentObjectRecord(DateTime.MinValue, DateTime.MinValue);
