/*
 * JSON envelope for one value; Annotations entries are written as top-level properties beside
 * resultType and value.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SAPHub.Results;

public class AnnotatedSingleResult<T>
{
    public ResultType ResultType { get; set; }
    
    [JsonExtensionData]
    public IDictionary<string, object> Annotations { get; set; }

    public T Value { get; set; }
}
