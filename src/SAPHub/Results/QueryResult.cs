/*
 * A list result from a query that also carries total, top and count figures. Its annotations
 * expose these under "query", plus the response type under "dataType" when one is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SAPHub.Results;

public class QueryResult<T> : IResult<T>
{
    public QueryResult()
    {
    }

    /// <summary>
    /// The totalCount argument becomes Total; Top and Count are stored exactly as passed and are
    /// not derived from values.
    /// </summary>
    public QueryResult(int totalCount, int top, int count, string responseType, IEnumerable<T> values)
    {
        Total = totalCount;
        Top = top;
        Count = count;
        ResultApiType = responseType;
        Values = values;
    }

    public int Total { get; set; }
    public int Top { get; set; }
    public int Count { get; set; }

    public IEnumerable<T> Values { get; set; }
        
    public T[] ToArray()
    {
        return Values?.ToArray() ?? Array.Empty<T>();
    }

    public ResultType ResultType => ResultType.QueryResult;

    public string ResultObjectType => typeof(T).AssemblyQualifiedName;
        
    public string ResultApiType { get;}

    public IDictionary<string, object> GetAnnotations()
    {
        // The anonymous object serializes as an object with total, top and count properties, which
        // appears under "query" once annotations are written as extension data.
        var meta = new { total = Total, top = Top, count = Count };

        var ret = new Dictionary<string, object> { { "query", meta } };

        if (ResultApiType != null)
            ret.Add("dataType", ResultApiType);

        return ret;
    }
}
