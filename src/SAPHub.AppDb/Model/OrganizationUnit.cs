/*
 * Organization unit row keyed by OrgId, with its per-language, time-dependent names starting as an
 * empty list.
 */
using System.ComponentModel.DataAnnotations;

namespace SAPHub.AppDb.Model;

public class OrganizationUnit
{
    [StringLength(8)]
    public string? OrgId { get; set; }
    
    public DateTime LastUpdate { get; set; }
    
    public List<OrgUnitName> Names { get; set; } = new();
}
