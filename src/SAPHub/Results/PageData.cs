/*
 * Paging metadata that goes with each serialized page of results.
 */
namespace SAPHub.Results;

public struct PageData
{
    public int TotalCount { get; set; }

    public int TotalPages { get; set; }

    public int PageSize { get; set; }

    public int PageNo { get; set; }
}
