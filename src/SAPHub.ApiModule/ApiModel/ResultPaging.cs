/*
 * Paging figures attached to an operation result when one result page is requested.
 */
namespace SAPHub.ApiModule.ApiModel
{
    public class ResultPaging
    {

        public int TotalCount { get; set; }
        public int TotalPages { get; set; }
        public int PageSize {get; set; }
        public int PageNo {get; set; }
    }
}
