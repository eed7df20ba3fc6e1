/*
 * Answers a paged employee query as of a point in time and adds org-unit names to each row. It
 * counts employees, loads one page, turns each employee into an EmployeeData2, then looks up names
 * for the distinct org units on that page and copies them in. Each repository call is wrapped in
 * TryAsync and turned into EitherAsync, so the first exception becomes a Left Error and later
 * steps are skipped. The org-unit lookup must come after the mapping because it reads the unit ids
 * from the mapped page.
 */
using System;
using System.Linq;
using System.Threading;
using Garrodex.Rebus.Operations;
using LanguageExt;
using LanguageExt.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using CalmeRia.Messages.Employees;
using SAPHub.AppDb;
using SAPHub.AppDb.Model;
using SAPHub.MessageBus;
using static SAPHub.AppDb.Specifications.EmployeeSpecs;
using static SAPHub.AppDb.Specifications.OrgUnitSpecs;
using SAPHub.Results;
using static LanguageExt.Prelude;

namespace SAPHub.ControllerModule.CommandHandlers;

internal class GetEmployees2CommandHandler :
    OperationHandler<GetEmployees2, QueryResult<EmployeeData2>, EmployeeData2>
{
    private readonly IAppDataRepository<Employee> _employeeRepository;
    private readonly IAppDataRepository<OrganizationUnit> _orgUnitRepository;

    public GetEmployees2CommandHandler(IOperationContext context,
        IAppDataRepository<Employee> employeeRepository,
        IAppDataRepository<OrganizationUnit> orgUnitRepository) :
        base(context)
    {
        _employeeRepository = employeeRepository;
        _orgUnitRepository = orgUnitRepository;
    }

    public override EitherAsync<Error, QueryResult<EmployeeData2>>
        HandleOperation(GetEmployees2 command, CancellationToken cancellationToken)
    {
        // When a value is missing, ValidAt becomes the local current time, Language becomes "EN",
        // and Top and Count become 0; the skip value is read from Top.
        var timestamp = command.ValidAt ?? DateTime.Now;
        var language = command.Language ?? "EN";
        var skip = command.Top ?? 0;
        var count = command.Count ?? 0;

        // Each SelectMany pairs its result with the value before it, and each Select wraps that
        // again, so later steps reach earlier values through nested d fields, as in
        // d.d.d.d.totalEmployees.
        return
            TryAsync(async () => await _employeeRepository.CountAsync(cancellationToken))
                .ToEither()
                .SelectMany(totalEmployees =>
                    TryAsync(async () =>
                            {
                                // The page is filtered by skip, count and timestamp. The total
                                // above comes from CountAsync with no specification, so it is not
                                // narrowed by the timestamp.
                                var employees =
                                    await _employeeRepository.ListAsync(
                                        new GetPagedByTimestampAllStatus(skip, count, timestamp), cancellationToken);

                                return employees
                                    .Map(x =>
                                    {
                                        // When a child collection is empty, an empty instance
                                        // stands in, so every employee still gives a row, with
                                        // null fields where data is missing.
                                        var personalData = x.PersonData.FirstOrDefault()
                                                           ?? new EmployeePersonData();
                                        var orgData = x.OrgData.FirstOrDefault()
                                                      ?? new EmployeeOrgData();

                                        // Status comes from the action record with the smallest
                                        // ToId, whatever order the collection has.
                                        var actionData = x.ActionData.OrderBy(ad => ad.ToId)
                                                             .FirstOrDefault()
                                                         ?? new EmployeeActionData();

                                        return new EmployeeData2
                                        {
                                            EmployeeNo = x.EmployeeNo,
                                            FirstName = personalData.FirstName,
                                            LastName = personalData.LastName,
                                            EmployeeGroup = orgData.EmployeeGroup,
                                            EmployeeSubGroup = orgData.EmployeeSubGroup,
                                            CompanyCode = orgData.CompanyCode,
                                            CostCenter = orgData.CostCenter,
                                            Plant = orgData.Plant,
                                            OrgUnitId = orgData.OrgUnitId,
                                            Status = actionData.Status
                                        };
                                    })
                                    .ToArray();
                            })
                           .ToEither(),
                    (totalEmployees, mappedEmployeeData) => (totalEmployees, mappedEmployeeData))
                .Select(d => (d, orgIds: d.mappedEmployeeData
                    .Where(x => x.OrgUnitId != null && x.OrgUnitId != "00000000")
                    .Select(x => x.OrgUnitId)
                    .Distinct()))
                .SelectMany(d =>
                    TryAsync(async () =>
                                (await _orgUnitRepository.ListAsync(
                                    new GetRangeByTimestamp(d.orgIds, timestamp, language), cancellationToken))
                            .Select(x =>
                            {
                                // Only the first name record of each unit is used. A null OrgId
                                // gets the key "", and if two units share an OrgId, ToDictionary
                                // throws, which ends the chain with a Left error.
                                var names = x.Names.FirstOrDefault() ?? new OrgUnitName();
                                return (x.OrgId, names.Name, names.ShortName);
                            })
                            .ToDictionary(o => o.OrgId ?? "", o => o))
                        .ToEither(), (d, orgData) => (d, orgData))
                .Select(d => (d, withOrgData: d.d.d.mappedEmployeeData.Map(employeeData =>
                {
                    // An employee keeps null org-unit names if its unit id is null, was left out
                    // of the lookup ids, or came back with no match. Matches are written onto the
                    // same objects built in the first mapping.
                    if (employeeData.OrgUnitId == null ||
                        !d.orgData.ContainsKey(employeeData.OrgUnitId)) return employeeData;

                    var orgUnitData = d.orgData[employeeData.OrgUnitId];
                    employeeData.OrgUnitName = orgUnitData.Name;
                    employeeData.OrgUnitShortName = orgUnitData.ShortName;

                    return employeeData;
                }).ToArray()))
                .Select(d => new QueryResult<EmployeeData2>(d.d.d.d.totalEmployees,
                    skip, d.withOrgData.Length, "employeeList", d.withOrgData));
    }
}
