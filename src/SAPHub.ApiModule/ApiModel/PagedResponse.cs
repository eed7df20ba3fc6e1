/*
 * Page envelope for list responses. The four-argument constructor derives TotalPages, and the
 * parameterless one leaves every field at its default.
 */
using System.Collections.Generic;

namespace SAPHub.ApiModule.ApiModel
{
    public class PagedResponse<T>
    {
        public PagedResponse()
        {
            
        }
        public PagedResponse(IEnumerable<T> result, int count, int pageSize, int page)
        {
            Values = result;
            TotalCount = count;
            PageSize = pageSize;
            // Ceiling division: count 23 with pageSize 10 gives 2, plus 1 for the remainder, so 3
            // pages. A pageSize of zero throws DivideByZeroException.
            TotalPages = count / pageSize;
            if (count % pageSize > 0)
            {
                TotalPages += 1;
            }

            PageNo = page;
        }

        public int TotalCount { get; set; }
        public int TotalPages { get; set; }
        public int PageSize { get; set; }
        public int PageNo { get; set; }
        public IEnumerable<T>? Values { get; set; }
    }
}
