/*
 * Common shape of the dated child rows: a Guid key, a numeric validity range that the
 * specifications query, and matching DateTime bounds.
 */
namespace SAPHub.AppDb.Model;

public interface ITimeDependentData
{
    public Guid Id { get; set; }
    
    public long FromId { get; set; }
    
    public long ToId { get; set; }
    
    public DateTime ValidFrom { get; set; }
    
    public DateTime ValidTo { get; set; }
    
}
