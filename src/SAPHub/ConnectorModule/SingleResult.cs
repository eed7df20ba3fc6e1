/*
 * Wraps one value of type T as a result whose ToArray gives a one-element array, or an empty array
 * when the value is null. Its annotations carry the response type under "dataType" when one is
 * set.
 */
using System.Collections.Generic;
using SAPHub.Results;

namespace SAPHub.ConnectorModule;

public class SingleResult<T>(string responseType, T value) : IResult<T>
{
    /// <summary>
    /// The parameterless constructor leaves value and response type at default, so annotations stay
    /// empty.
    /// </summary>
    public SingleResult() : this(default, default){}

    public T Value { get; set; } = value;

    public IDictionary<string, object> GetAnnotations()
    {
        var ret = new Dictionary<string, object>();
            
        if(ResultApiType != null)
            ret.Add("dataType", ResultApiType);

        return ret;
    }

    public T[] ToArray()
    {
        return Value switch
        {
            not null => new[] { Value },
            _ => []
        };
    }

    public ResultType ResultType => ResultType.SingleResult;
    public string ResultObjectType => typeof(T).AssemblyQualifiedName;

    public string ResultApiType { get; } = responseType;
}
