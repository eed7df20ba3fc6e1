/*
 * Partner entry that pairs a partner role with a partner number.
 */
namespace CalmeRia.Messages.Notifications;

public class SAPNotificationPartner
{
    public string? PartnerRole { get; set; }
    public string? PartnerNo { get; set; }
}
