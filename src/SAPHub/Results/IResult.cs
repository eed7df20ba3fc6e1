using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CalmeRia.Messages;

namespace SAPHub.Results;

/// <summary>
/// The values of a command's result, the kind of result and the annotations written next to them.
/// </summary>
public interface IResult<T>
{
    T[] ToArray();
    ResultType ResultType { get; }
    string ResultObjectType { get; }
    IDictionary<string, object> GetAnnotations();
}

public enum ResultType
{
    NoResult,
    SingleResult,
    ListResult,
    QueryResult
}

/// <summary>
/// Writes a result in the format that the command accepts, as pages of values.
/// </summary>
public interface IResultSerializer
{
    Task SerializeAsync<T>(CalmeRiaCommand command, Stream stream, IResult<T> result, CancellationToken cancellationToken);
}
