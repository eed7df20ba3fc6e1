using CalmeRia.Messages.Notifications;
using SAPHub.Results;

namespace SAPHub.Messages;
/// <summary>
/// Carries no result data itself; the payload is read from the attachment named by AttachmentId.
/// </summary>
public class ResultResponse : IHasAttachment
{
    /// <summary>
    /// The id of the attachment which holds the actual data of the result payload.
    /// </summary>
    public string AttachmentId { get; set; }

    public string? ResultObjectType { get; set; }
    
    public ResultType ResultType { get; set; }

    public CalmeRia.Messages.AcceptedFormat AcceptedFormat { get; set; }
}
