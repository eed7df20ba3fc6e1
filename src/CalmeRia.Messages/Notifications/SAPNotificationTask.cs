namespace CalmeRia.Messages.Notifications;

/// <summary>
/// A task of a notification or of one of its items, as the API doc's example body sends it.
/// </summary>
public class SAPNotificationTask
{
    public string? CodeGroup { get; set; }
    public string? Code { get; set; }
    public string? Text { get; set; }
    public string? LongText { get; set; }
    public DateTime? StartDateTime { get; set; }
    public DateTime? EndDateTime { get; set; }
    public string? ObligationGroup { get; set; }
    public string? DateId { get; set; }
    public DateTime? StilCompletionDateTime { get; set; }
    public string? CompletionIndicator { get; set; }
}
