using CalmeRia.Messages;
using Garrodex.Rebus.Operations;
using SAPHub.Results;

namespace SAPHub.StateDb.Model;

/// <summary>
/// One command sent through the API, its status and the paging of its stored result.
/// </summary>
public class OperationModel
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public OperationStatus Status { get; set; }
    public string? StatusMessage { get; set; }
    public DateTimeOffset Created { get; set; }
    public DateTimeOffset LastUpdate { get; set; }

    public int TotalResultPages { get; set; }
    public int TotalResultCount { get; set; }
    public int ResultPageSize { get; set; }
    public ResultType? ResultDataType { get; set; }
    public AcceptedFormat? AcceptedFormat { get; set; }
}
