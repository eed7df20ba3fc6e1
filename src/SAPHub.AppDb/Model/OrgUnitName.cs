/*
 * Names one organization unit in one Language for a validity range, with a short name of up to
 * twelve characters and a full name of up to forty; OrgId links the row back to
 * OrganizationUnit.Names.
 */
using System.ComponentModel.DataAnnotations;

namespace SAPHub.AppDb.Model;

public class OrgUnitName : ITimeDependentData
{
    public Guid Id { get; set; }
    
    public string? OrgId { get; set; }
    
    public long FromId { get; set; }
    
    public long ToId { get; set; }
    
    public DateTime ValidFrom { get; set; }
    
    public DateTime ValidTo { get; set; }
    
    [StringLength(2)]
    public string? Language { get; set; }
    
    public OrganizationUnit? OrgUnit { get; set; }
    
    [StringLength(12)]
    public string? ShortName { get; set; }
    
    [StringLength(40)]
    public string? Name { get; set; }
}
