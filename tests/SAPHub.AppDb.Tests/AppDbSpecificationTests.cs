/*
 * Runs the employee and org unit specifications through AppDataRepository, seeded for each test
 * with records whose validity periods start at Y2023, Y2024 or Y2025. Every query is made at At,
 * which lies inside the periods that start at Y2024. The assertions show which time-dependent rows
 * a specification keeps or drops, how it filters on action status and language, and how it orders
 * and pages.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SAPHub.AppDb;
using SAPHub.AppDb.Model;
using SAPHub.AppDb.Specifications;
using SAPHub.AppDb.Sqlite;
using Xunit;

namespace SAPHub.AppDb.Tests;

/// <summary>
/// The specifications run through AppDataRepository against a real SQLite in-memory database.
/// </summary>
public sealed class AppDbSpecificationTests : IDisposable
{
    private static readonly DateTime At = new(2024, 6, 15);
    private static readonly DateTime Y2023 = new(2023, 1, 1), Y2024 = new(2024, 1, 1), Y2025 = new(2025, 1, 1);
    /// <summary>
    /// An in-memory SQLite database lives only while its connection is open, so this one connection
    /// stays open for the test's life and is closed in Dispose.
    /// </summary>
    private readonly SqliteConnection _connection = new("Data Source=:memory:");

    public AppDbSpecificationTests()
    {
        _connection.Open();
        using var context = NewContext();
        // EnsureCreated builds the schema from the model on the open connection, and every context
        // from NewContext shares it.
        context.Database.EnsureCreated();
        // 4 comes first, so the specs' ordering by EmployeeNo shows.
        context.AddRange(
            Employee("00000004", Action('3', Y2024, DateTime.MaxValue)),
            Employee("00000001", Action('3', Y2024, Y2025.AddTicks(-1)), Action('0', Y2025, DateTime.MaxValue)),
            Employee("00000002", Action('0', Y2024, DateTime.MaxValue)),
            Employee("00000003", Action('3', Y2025, DateTime.MaxValue)));
        context.AddRange(
            OrgUnit("50000001", Name("EN", "Sales", Y2024, DateTime.MaxValue), Name("DE", "Vertrieb", Y2024, DateTime.MaxValue),
                Name("EN", "Old sales", Y2023, Y2024.AddTicks(-1))),
            OrgUnit("50000002", Name("DE", "Einkauf", Y2024, DateTime.MaxValue)),
            OrgUnit("50000003", Name("EN", "Other", Y2024, DateTime.MaxValue)));
        context.SaveChanges();
    }

    public void Dispose() => _connection.Dispose();

    [Fact]
    public async Task GetPagedByTimestamp_KeepsStatus3EmployeesWithTheirRecordsValidThen()
    {
        var repository = new AppDataRepository<Employee>(NewContext());

        // With both paging arguments 0 all matches come back; with 1 and 1 below, only the second
        // of the two comes back.
        var employees = await repository.ListAsync(new EmployeeSpecs.GetPagedByTimestamp(0, 0, At));

        // Employee 2 has only a status 0 action, and employee 3's action starts at Y2025, after
        // At. So only 1 and 4 remain, and for employee 1 the status 3 action that ends before
        // Y2025 is the one valid at At.
        Assert.Equal(new[] { "00000001", "00000004" }, employees.Select(x => x.EmployeeNo));
        var first = employees[0];
        // Of the two person and org records per employee, only the ones valid from Y2024 on are
        // kept.
        Assert.Equal("Current", Assert.Single(first.PersonData).FirstName);
        Assert.Equal("50000001", Assert.Single(first.OrgData).OrgUnitId);
        // The specification filters on the actions, but it does not load them.
        Assert.Empty(first.ActionData);

        var page = await repository.ListAsync(new EmployeeSpecs.GetPagedByTimestamp(1, 1, At));
        Assert.Equal("00000004", Assert.Single(page).EmployeeNo);
    }

    [Fact]
    public async Task GetPagedByTimestampAllStatus_KeepsOtherStatusesWithTheActionValidThen()
    {
        var repository = new AppDataRepository<Employee>(NewContext());

        // Dropping the status filter still needs an action valid at At, so employee 3, whose only
        // action starts later, stays out.
        var employees = await repository.ListAsync(new EmployeeSpecs.GetPagedByTimestampAllStatus(0, 0, At));

        Assert.Equal(new[] { "00000001", "00000002", "00000004" }, employees.Select(x => x.EmployeeNo));
        // Here the one action valid at At is loaded for each employee: status 3 for employee 1,
        // status 0 for employee 2.
        Assert.Equal('3', Assert.Single(employees[0].ActionData).Status);
        Assert.Equal('0', Assert.Single(employees[1].ActionData).Status);
        Assert.Single(employees[0].PersonData);
    }

    [Fact]
    public async Task GetRangeByTimestamp_LoadsOnlyTheNamesOfTheLanguageValidThen()
    {
        var repository = new AppDataRepository<OrganizationUnit>(NewContext());

        // The IDs are passed out of order and come back sorted by OrgId; unit 3 is not asked for.
        var units = await repository.ListAsync(new OrgUnitSpecs.GetRangeByTimestamp(new[] { "50000002", "50000001" }, At, "EN"));

        Assert.Equal(new[] { "50000001", "50000002" }, units.Select(x => x.OrgId));
        // Unit 1 keeps only its current English name, because the German name and the English name
        // that ended before Y2024 are filtered out. Unit 2 has no English name but is still
        // returned, with an empty list.
        Assert.Equal("Sales", Assert.Single(units[0].Names).Name);
        Assert.Empty(units[1].Names);
        // An empty ID list returns no units, not all of them.
        Assert.Empty(await repository.ListAsync(new OrgUnitSpecs.GetRangeByTimestamp(Array.Empty<string>(), At, "EN")));
    }

    /// <summary>
    /// Each call makes a new context on the same open connection, so the tests read the seeded rows
    /// from the database and not the seeding context's tracked entities.
    /// </summary>
    private SqliteAppDataContext NewContext()
        => new(new DbContextOptionsBuilder<SqliteAppDataContext>().UseSqlite(_connection).Options);

    private static Employee Employee(string no, params EmployeeActionData[] actions) => new()
    {
        EmployeeNo = no,
        ActionData = actions.ToList(),
        PersonData =
        {
            Dated(new EmployeePersonData { FirstName = "Old" }, Y2023, Y2024.AddTicks(-1)),
            Dated(new EmployeePersonData { FirstName = "Current" }, Y2024, DateTime.MaxValue),
        },
        OrgData =
        {
            Dated(new EmployeeOrgData { OrgUnitId = "50000009" }, Y2023, Y2024.AddTicks(-1)),
            Dated(new EmployeeOrgData { OrgUnitId = "50000001" }, Y2024, DateTime.MaxValue),
        },
    };

    private static EmployeeActionData Action(char status, DateTime from, DateTime to)
        => Dated(new EmployeeActionData { Action = "01", Status = status }, from, to);

    private static OrganizationUnit OrgUnit(string id, params OrgUnitName[] names) => new() { OrgId = id, Names = names.ToList() };

    private static OrgUnitName Name(string language, string name, DateTime from, DateTime to)
        => Dated(new OrgUnitName { Language = language, Name = name }, from, to);

    /// <summary>
    /// The tick IDs and the DateTime bounds are set from the same values, so FromId and ToId always
    /// match ValidFrom and ValidTo. DateTime.MaxValue marks an open end, and AddTicks(-1) ends a
    /// period one tick before the next one starts.
    /// </summary>
    private static T Dated<T>(T record, DateTime from, DateTime to) where T : ITimeDependentData
    {
        (record.FromId, record.ValidFrom, record.ToId, record.ValidTo) = (from.Ticks, from, to.Ticks, to);
        return record;
    }
}
