/*
 * An employee action over a validity range; the specifications compare FromId and ToId with a
 * timestamp's Ticks, and GetPagedByTimestamp matches Status '3'.
 */
using System.ComponentModel.DataAnnotations;

namespace SAPHub.AppDb.Model;

public class EmployeeActionData : ITimeDependentData
{
    public Guid Id { get; set; }
    
    [StringLength(8)]
    public string? EmployeeNo { get; set; }
    
    public long FromId { get; set; }
    public long ToId { get; set; }
    
    public DateTime ValidFrom { get; set; }
    public DateTime ValidTo { get; set; }
    
    public Employee? Employee { get; set; }

    [StringLength(2)]
    public string? Action { get; set; }
    
    public char Status { get; set; }
}
