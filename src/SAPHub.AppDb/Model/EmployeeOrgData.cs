/*
 * An employee's organizational assignment for one validity range: group, subgroup, company code,
 * plant, cost center and org unit, each capped by StringLength. OrgUnitId is plain text and is not
 * mapped as a relationship to OrganizationUnit in AppDataContext.
 */
using System.ComponentModel.DataAnnotations;

namespace SAPHub.AppDb.Model;

public class EmployeeOrgData : ITimeDependentData
{
    [StringLength(8)]
    public string? EmployeeNo { get; set; }
    
    public Guid Id { get; set; }
    
    public long FromId { get; set; }
    public long ToId { get; set; }
    
    public Employee? Employee { get; set; }
    
    public DateTime ValidFrom { get; set; }
    public DateTime ValidTo { get; set; }
    
    [StringLength(1)]
    public string? EmployeeGroup { get; set; }
    
    [StringLength(2)]
    public string? EmployeeSubGroup { get; set; }

    [StringLength(4)]
    public string? CompanyCode { get; set; }

    [StringLength(4)]
    public string? Plant { get; set; }
    
    [StringLength(10)]
    public string? CostCenter { get; set; }

    [StringLength(8)]
    public string? OrgUnitId { get; set; }
}
