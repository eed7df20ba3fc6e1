/*
 * Returns one page of employees valid at a given time, each filled with its org unit's names, plus
 * the total employee count. Work runs as one chain of async Try steps: count all employees, load
 * and flatten the page, collect the page's distinct org unit IDs, fetch those units in one query,
 * then merge their names into the page. An exception in any step becomes a Left Error, and the
 * later steps do not run. Each step wraps the earlier results in nested anonymous objects, so the
 * last step reads the count through d.d.d.d.
 */
using Ardalis.Specification;
using LanguageExt;
using LanguageExt.Common;
using CalmeRia.Messages.Employees;
using SAPHub.AppDb;
using SAPHub.AppDb.Model;
using static SAPHub.AppDb.Specifications.EmployeeSpecs;
using static SAPHub.AppDb.Specifications.OrgUnitSpecs;
using SAPHub.MessageBus;
using SAPHub.Results;

namespace SAPHub.ControllerModule.CommandHandlers;
using static LanguageExt.Prelude;


internal class GetEmployeesCommandHandler : OperationHandler<GetEmployees, QueryResult<EmployeeData>,EmployeeData>
{
    private readonly IAppDataRepository<Employee> _employeeRepository;
    private readonly IAppDataRepository<OrganizationUnit> _orgUnitRepository;

    public GetEmployeesCommandHandler(IOperationContext context, IAppDataRepository<Employee> employeeRepository, IAppDataRepository<OrganizationUnit> orgUnitRepository) : base(context)
    {
        _employeeRepository = employeeRepository;
        _orgUnitRepository = orgUnitRepository;
    }

    /// <summary>
    /// The result's count is the total over the whole employee repository, while its length is the
    /// number of rows in this page.
    /// </summary>
    public override EitherAsync<Error, QueryResult<EmployeeData>> HandleOperation(GetEmployees command, CancellationToken cancellationToken)
    {
        // When no time is given, local DateTime.Now is used, and the same instant also filters org
        // units.
        var timestamp = command.ValidAt ?? DateTime.Now;
        var language = command.Language ?? "EN";
        // Top is passed as the skip argument of GetPagedByTimestamp and also reported as the
        // offset in the result.
        var skip = command.Top ?? 0;
        var count = command.Count ?? 0;

        return
            TryAsync(async () => await _employeeRepository.CountAsync(cancellationToken))
                .ToEither()
                .SelectMany(totalEmployees =>  TryAsync(async () =>
                            (await _employeeRepository.ListAsync(new GetPagedByTimestamp(skip, count, timestamp), cancellationToken)).Map(x=>
                            {

                                // Only the first person and org record of each employee is used;
                                // with none, a new empty record is used instead, so the fields
                                // keep that type's defaults.
                                var personData = x.PersonData.FirstOrDefault() ?? new EmployeePersonData();
                                var orgData = x.OrgData.FirstOrDefault() ?? new EmployeeOrgData();

                                return new EmployeeData
                                {
                                    EmployeeNo = x.EmployeeNo,
                                    FirstName = personData.FirstName,
                                    LastName = personData.LastName,
                                    EmployeeGroup = orgData.EmployeeGroup,
                                    EmployeeSubGroup = orgData.EmployeeSubGroup,
                                    CompanyCode = orgData.CompanyCode,
                                    CostCenter = orgData.CostCenter,
                                    Plant = orgData.Plant,
                                    OrgUnitId = orgData.OrgUnitId

                                };
                            
                            }).ToArray())
                    .ToEither(), (totalEmployees, mappedEmployeeData) => new {totalEmployees, mappedEmployeeData})
                .Select(d => new
                {
                    d,
                    orgIds = d.mappedEmployeeData.Where(x => x.OrgUnitId != null && x.OrgUnitId != "00000000")
                        .Select(x => x.OrgUnitId).Distinct()
                })
                .SelectMany(d=> TryAsync(async () => (await _orgUnitRepository.ListAsync(new GetRangeByTimestamp(d.orgIds, timestamp, language),
                        cancellationToken)).Select(x=> new
                        {
                            OrgId = x.OrgId,
                            Name = (x.Names.FirstOrDefault() ?? new OrgUnitName()).Name,
                            ShortName = (x.Names.FirstOrDefault() ?? new OrgUnitName()).ShortName
                            
                        }).ToDictionary(x=> x.OrgId ?? "", x=>x)).ToEither(), (d, orgData)=> new
                    {
                        d,orgData
                    })
                .Select(d => new
                {
                    d,
                    withOrgData = d.d.d.mappedEmployeeData.Map(employeeData =>
                    {
                        // Employees whose org unit was excluded (null or "00000000") or not
                        // returned by the lookup keep no unit names.
                        if (employeeData.OrgUnitId is null || !d.orgData.ContainsKey(employeeData.OrgUnitId))
                            return employeeData;

                        // The ContainsKey check above makes this indexer lookup succeed. A null
                        // OrgId on a unit was keyed as "", and a duplicate OrgId makes
                        // ToDictionary throw, which ends the chain as a Left.
                        var orgData = d.orgData[employeeData.OrgUnitId];
                        // This changes the EmployeeData objects built in the earlier step instead
                        // of copying them.
                        employeeData.OrgUnitName = orgData.Name;
                        employeeData.OrgUnitShortName = orgData.ShortName;
                        return employeeData;
                    }).ToArray()
                })
                .Select(d => new QueryResult<EmployeeData>(d.d.d.d.totalEmployees, skip, d.withOrgData.Length, "employeeList", d.withOrgData));


    }
}
