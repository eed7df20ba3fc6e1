using Ardalis.Specification;
using SAPHub.StateDb.Model;

namespace SAPHub.StateDb.Specifications;

public static class ResultSpecifications
{
    /// <summary>
    /// The page with the given number (from 1) of an operation's result.
    /// </summary>
    public sealed class GetResultPage : SingleResultSpecification<ResultPageModel>
    {
        public GetResultPage(Guid operationId, int pageNo)
        {
            Query.Where(x => x.OperationId == operationId && x.PageNo == pageNo);
        }
    }
}
