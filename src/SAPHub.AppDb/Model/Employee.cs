/*
 * Employee master row keyed by an eight-character EmployeeNo, with its three time-dependent child
 * collections, which start empty rather than null.
 */
using System.ComponentModel.DataAnnotations;

namespace SAPHub.AppDb.Model;

public class Employee
{
    [StringLength(8)]
    public string? EmployeeNo { get; set; }
    
    public DateTime LastUpdate { get; set; }
    
    public List<EmployeeActionData> ActionData { get; set; } = new();
    
    public List<EmployeePersonData> PersonData { get; set; } = new();
    
    public List<EmployeeOrgData> OrgData { get; set; } = new();
}
