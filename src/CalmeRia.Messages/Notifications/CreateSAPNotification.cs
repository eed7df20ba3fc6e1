/*
 * Command for the ERPConnector recipient that creates a notification from header codes, texts,
 * priority, dates and sales data, plus nested items, partners and tasks;
 * CreateSAPNotificationResult carries back the new notification number. Two event classes share
 * IHasAttachment and refer to an attachment only by its string id. They do not derive from
 * CalmeRiaCommand and carry no recipient attribute.
 */
namespace CalmeRia.Messages.Notifications;

[CalmeRiaCommandAttribute(Recipient = MessageRecipient.ERPConnector)]
public class CreateSAPNotification : CalmeRiaCommand
{
    public string? NotificationType { get; set; }
    public string? CodeGroup { get; set; }
    public string? Code { get; set; }
    public string? Text { get; set; }
    public string? LongText { get; set; }
    public char? PriorityKey { get; set; }
    public DateTime? StartDateTime { get; set; }
    public DateTime? EndDateTime { get; set; }
    public SAPNotificationItem[]? Items { get; set; }
    public SAPNotificationPartner[]? Partners { get; set; }
    /// <summary>
    /// These tasks belong to the notification header; each item can also carry its own Tasks array.
    /// </summary>
    public SAPNotificationTask[]? Tasks { get; set; }
    public string? SalesOrganisation { get; set; }
    public string? DistributionChannel { get; set; }
    public string? AuthorizationGroup { get; set; }
    public DateTime? NotificationDate { get; set; }
    public string? OrderType { get; set; }
    public string? CustomerUnion { get; set; }
    public string? PlaceOfServiceProcurement { get; set; }
    public string? CustomerReference { get; set; }
}

public interface IHasAttachment
{
    string? AttachmentId { get; set; }
}

public class MaterialMasterUpdateEvent : IHasAttachment
{
    public string? AttachmentId { get; set; }
}

public class HRObjectUpdateEvent : IHasAttachment
{
    public string? AttachmentId { get; set; }
}

public class CreateSAPNotificationResult
{
    public string? NotificationNo { get; set; }
}
