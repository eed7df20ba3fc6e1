/*
 * Writes a result to a stream as a JSON array of pages holding up to 100 items each. Each page
 * carries paging metadata and its items pre-serialized to a string. The command's accepted format
 * picks plain item arrays or annotated envelopes. Both paths page through ResultToPages and differ
 * only in the mapper that turns a page's items into text.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using CalmeRia.Messages;

namespace SAPHub.Results;

public class ResultSerializer : IResultSerializer
{
    private readonly JsonSerializerOptions _serializerOptions;
    private const int PageSize = 100;


    public ResultSerializer(JsonSerializerOptions serializerOptions)
    {
        _serializerOptions = serializerOptions;
    }


    public Task SerializeAsync<T>(
        CalmeRiaCommand command,
        Stream stream,
        IResult<T> result,
        CancellationToken cancellationToken)
    {
        // A missing format, or any value other than List or Annotated, falls through to the plain
        // array form.
        if (command.AcceptedFormat.HasValue)
        {
            switch (command.AcceptedFormat.Value)
            {
                case AcceptedFormat.List:
                    return SerializeToJsonArray(stream, result, cancellationToken);
                case AcceptedFormat.Annotated:
                    return SerializeToAnnotatedResult(stream, result, cancellationToken);
                default:
                    break;
            }
        }

        return SerializeToJsonArray(stream, result, cancellationToken);
    }

    private async Task SerializeToAnnotatedResult<T>(
        Stream stream,
        IResult<T> result,
        CancellationToken cancellationToken)
    {
        // Annotations are computed once and reused in every page's envelope, so each page repeats
        // the same metadata, such as the query totals.
        var annotations = result.GetAnnotations();

        // List and query results get a list envelope per page; any other result type wraps only
        // the first item of the page.
        var resultPages = ResultToPages(result, s => result.ResultType switch
        {
            ResultType.ListResult => JsonSerializer.Serialize(
                new AnnotatedListResult<T>
                {
                    ResultType = result.ResultType,
                    Values = s,
                    Annotations = annotations
                }, _serializerOptions),
            ResultType.QueryResult => JsonSerializer.Serialize(
                new AnnotatedListResult<T>
                {
                    ResultType = result.ResultType,
                    Values = s,
                    Annotations = annotations
                }, _serializerOptions),
            _ => JsonSerializer.Serialize(new AnnotatedSingleResult<T>
            {
                Annotations = annotations,
                ResultType = result.ResultType,
                Value = s.FirstOrDefault()
            }, _serializerOptions)
        });
        // Pages are serialized again, so each page's data appears as an escaped JSON string, not
        // as nested JSON.
        await JsonSerializer.SerializeAsync(
            stream,
            resultPages,
            _serializerOptions,
            cancellationToken);
    }

    private async Task SerializeToJsonArray<T>(
        Stream stream,
        IResult<T> result,
        CancellationToken cancellationToken)
    {
        // Plain pages use Newtonsoft.Json with its default settings, not the injected options, so
        // naming and null handling configured there do not apply to the items.
        var resultPages = ResultToPages(result, Newtonsoft.Json.JsonConvert.SerializeObject);

        await JsonSerializer.SerializeAsync(
            stream,
            resultPages,
            _serializerOptions,
            cancellationToken);
    }


    private static ResultPage[] ResultToPages<T>(
        IResult<T> result,
        Func<T[], string> mapper)
    {
        var dataArray = result.ToArray();

        
        var totalCount = dataArray.Length;
        // Ceiling division: 250 items give 250 / 100 = 2, plus 1 for the remainder of 50, so 3
        // pages; 0 items give 0 pages.
        var totalPages = totalCount / PageSize;
        if (totalCount % PageSize > 0)
            totalPages++;

        // Items are grouped by index / 100 and pages are numbered from 1, so indices 0 to 99 form
        // page 1 and 200 to 249 form page 3.
        var resultPages = dataArray
            .Select((x, i) => new { Index = i, Value = x })
            .GroupBy(x => x.Index / PageSize)
            .Select(x => new
            {
                Key = x.Key,
                Values = x.Select(v => v.Value).ToArray(),
            })
            .ToArray()
            .Select(r => new ResultPage(new PageData
                {
                    TotalCount = totalCount,
                    PageSize = PageSize,
                    TotalPages = totalPages,
                    PageNo = r.Key + 1
                },
                mapper(r.Values))).ToArray();
        return resultPages;
    }
}
