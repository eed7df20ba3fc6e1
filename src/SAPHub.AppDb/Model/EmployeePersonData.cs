/*
 * An employee's first and last name for one validity range; an employee may have several rows as
 * long as each FromId and ToId pair differs.
 */
using System.ComponentModel.DataAnnotations;

namespace SAPHub.AppDb.Model;

public class EmployeePersonData : ITimeDependentData
{
    public Guid Id { get; set; }
    
    [StringLength(8)]
    public string? EmployeeNo { get; set; }
    
    public long FromId { get; set; }
    public long ToId { get; set; }
    
    public DateTime ValidFrom { get; set; }
    public DateTime ValidTo { get; set; }
    
    public Employee? Employee { get; set; }
    
    [StringLength(40)]
    public string? FirstName { get; set; }
    
    [StringLength(40)]
    public string? LastName { get; set; }
}
