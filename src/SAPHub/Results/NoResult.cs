/*
 * An empty result: no value, no object type, an empty array and empty annotations. ResultToPages
 * therefore produces no pages for it.
 */
using System;
using System.Collections.Generic;

namespace SAPHub.Results;

public class NoResult<T> : IResult<T>
{
    public T[] ToArray()
    {
        return Array.Empty<T>();
    }
        
    public ResultType ResultType => ResultType.NoResult;
    public string ResultObjectType => null;

    public T Value => default;

    public IDictionary<string, object> GetAnnotations()
    {
        return new Dictionary<string, object>();
    }
}
