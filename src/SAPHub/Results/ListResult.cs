/*
 * Wraps a sequence of T as a list result. ToArray materialises it and treats a null sequence as
 * empty; annotations hold only the response type under "dataType".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SAPHub.Results
{
    public class ListResult<T> : IResult<T>
    {
        /// <summary>
        /// ResultApiType has no setter, so after this constructor it stays null and no "dataType"
        /// annotation is added.
        /// </summary>
        public ListResult()
        {
        }

        public ListResult(string responseType, IEnumerable<T> values)
        {
            ResultApiType = responseType;
            Values = values;
        }
        
        public IEnumerable<T> Values { get; set; }

        public ResultType ResultType => ResultType.ListResult;

        public string ResultObjectType => typeof(T).AssemblyQualifiedName;

        public string ResultApiType { get; }

        public T[] ToArray()
        {
            // Each call enumerates Values again rather than caching the array.
            return Values?.ToArray() ?? Array.Empty<T>();
        }

        public IDictionary<string, object> GetAnnotations()
        {
            var ret = new Dictionary<string, object>();
            
            if(ResultApiType != null)
                ret.Add("dataType", ResultApiType);

            return ret;
        }
    }
}
