namespace SAPHub.StateDb.Model;

/// <summary>
/// One page of an operation's result, as the result serializer wrote it.
/// </summary>
public class ResultPageModel
{
    public Guid Id { get; set; }
    public Guid OperationId { get; set; }
    public int PageNo { get; set; }
    public string ResultData { get; set; } = "";
}
