/*
 * Two employee records with the same nullable number, name, group, company, plant, cost center and
 * org unit fields; EmployeeData2 adds a Status character.
 */
namespace CalmeRia.Messages.Employees;

public class EmployeeData
{
    public string? EmployeeNo { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }

    public string? EmployeeGroup { get; set; }
    public string? EmployeeSubGroup { get; set; }

    public string? CompanyCode { get; set; }
    public string? Plant { get; set; }
    public string? CostCenter { get; set; }
    public string? OrgUnitId { get; set; } 
    public string? OrgUnitName { get; set; } 
    public string? OrgUnitShortName { get; set; } 
}

public class EmployeeData2
{
    public string? EmployeeNo { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }

    public string? EmployeeGroup { get; set; }
    public string? EmployeeSubGroup { get; set; }

    public string? CompanyCode { get; set; }
    public string? Plant { get; set; }
    public string? CostCenter { get; set; }
    public string? OrgUnitId { get; set; } 
    public string? OrgUnitName { get; set; } 
    public string? OrgUnitShortName { get; set; } 
    /// <summary>
    /// Unlike every other field here this char is not nullable, so a record built without a status
    /// holds '\0' rather than null.
    /// </summary>
    public char Status { get; set; }
}
