using Garrodex.YaNco;
using LanguageExt;
using Microsoft.Extensions.Caching.Memory;
using static LanguageExt.Prelude;

namespace SAPHub.ConnectorModule.IDocs;

/// <summary>
/// Base of the extractors that turn the IDocs of one kind into records. The mapping from segment
/// names to the structures that hold their data is built once and kept in the memory cache.
/// </summary>
public abstract class IDocDataExtractorBase
{
    private readonly IMemoryCache _memoryCache;

    protected IDocDataExtractorBase(IMemoryCache memoryCache)
    {
        _memoryCache = memoryCache;
    }

    public abstract bool CanExtractIDoc(IDocControlRecord controlRecord);

    public abstract EitherAsync<RfcError, ExtractedIDocData> ExtractIDocData(IConnection connection, IDocRecord iDoc);

    protected abstract EitherAsync<RfcError, HashMap<string, string>> BuildSegmentToTypeMapping();

    protected EitherAsync<RfcError, HashMap<string, string>> GetSegmentToTypeMapping()
        => _memoryCache.TryGetValue(GetType(), out HashMap<string, string> mapping)
            ? RightAsync<RfcError, HashMap<string, string>>(mapping)
            : BuildSegmentToTypeMapping().Map(built => _memoryCache.Set(GetType(), built));
}
