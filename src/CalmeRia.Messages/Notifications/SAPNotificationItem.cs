/*
 * One notification item: defect and defect-location code groups and codes, a defect class, texts
 * and its own nested task list, all optional.
 */
namespace CalmeRia.Messages.Notifications;

public class SAPNotificationItem
{
    public string? DefectCodeGroup { get; set; }
    public string? DefectCode { get; set; }
    public string? DefectClass { get; set; }
    public string? DefectLocationCodeGroup { get; set; }
    public string? DefectLocationCode { get; set; }
    public string? Text { get; set; }
    public string? LongText { get; set; }
    public SAPNotificationTask[]? Tasks { get; set; }
    public string? PlaceOfServiceProcurement { get; set; }
    public string? ObligationGroup { get; set; }
}
