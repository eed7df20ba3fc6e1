/*
 * One page of output: paging metadata plus that page's data, already serialized to JSON text.
 */
namespace SAPHub.Results;

public class ResultPage(PageData pageData, string resultData)
{
    public PageData PageData { get; set; } = pageData;

    public string ResultData { get; set; } = resultData;
}
