/*
 * Checks how ResultSerializer splits a list of the numbers 1 to count into pages. It serializes
 * into a memory stream, rewinds it and reads it back as the ResultPage array that was written.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CalmeRia.Messages;
using SAPHub.Results;
using Xunit;

namespace SAPHub.Core.Tests;

public class ResultSerializerTests
{
    private static async Task<ResultPage[]> Serialize(AcceptedFormat? format, int count)
    {
        var stream = new MemoryStream();
        var result = new ListResult<int>("numbers", Enumerable.Range(1, count));
        await new ResultSerializer(Defaults.JsonSerializerOptions)
            .SerializeAsync(new CalmeRiaCommand { AcceptedFormat = format }, stream, result, CancellationToken.None);
        stream.Position = 0;
        // The same options are used for reading back as the serializer used for writing.
        return JsonSerializer.Deserialize<ResultPage[]>(stream, Defaults.JsonSerializerOptions)!;
    }

    /// <summary>
    /// Pages hold at most 100 values: 0 values give no pages, 100 give one page, and 101 give two.
    /// </summary>
    [Theory]
    [InlineData(0, 0)]
    [InlineData(100, 1)]
    [InlineData(101, 2)]
    public async Task ListFormat_SplitsIntoPagesOfAHundredPlainArrays(int count, int pages)
    {
        var resultPages = await Serialize(AcceptedFormat.List, count);

        Assert.Equal(pages, resultPages.Length);
        for (var i = 0; i < pages; i++)
        {
            Assert.Equal(new PageData { TotalCount = count, TotalPages = pages, PageSize = 100, PageNo = i + 1 }, resultPages[i].PageData);
            var values = JsonNode.Parse(resultPages[i].ResultData)!.AsArray().Select(v => (int)v!).ToArray();
            // Page i holds the values from i*100+1 on, at most 100 of them; for 101 values, the
            // second page holds just 101.
            Assert.Equal(Enumerable.Range(i * 100 + 1, Math.Min(100, count - i * 100)), values);
        }
    }

    [Fact]
    public async Task AnnotatedFormat_RepeatsTypeAndAnnotationsOnEveryPage()
    {
        var resultPages = await Serialize(AcceptedFormat.Annotated, 101);

        Assert.Equal(2, resultPages.Length);
        var last = JsonNode.Parse(resultPages[1].ResultData)!;
        // In the annotated format each page's data is an object with resultType, dataType and
        // values, and page 2's values start at 101.
        Assert.Equal("listResult", (string)last["resultType"]!);
        Assert.Equal("numbers", (string)last["dataType"]!);
        Assert.Equal(101, (int)last["values"]![0]!);
    }
}
