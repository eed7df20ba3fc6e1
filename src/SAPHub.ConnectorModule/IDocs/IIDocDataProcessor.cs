using LanguageExt.Common;
using LanguageExt;
using System.Threading;

namespace SAPHub.ConnectorModule.IDocs;

/// <summary>
/// Interface for processors that handle different types of IDoc data
/// </summary>
public interface IIDocDataProcessor
{
    /// <summary>
    /// Process the extracted IDoc data
    /// </summary>
    /// <param name="data">The extracted data to process</param>
    /// <param name="cancellationToken">Cancellation token to stop processing</param>
    /// <returns>Success or error</returns>
    EitherAsync<Error, Unit> ProcessData(ExtractedIDocData data, CancellationToken cancellationToken);
    
    /// <summary>
    /// Determines whether the processor can handle the specified data type
    /// </summary>
    /// <param name="dataType">The data type to check</param>
    /// <returns>True if the processor can handle the data type, false otherwise</returns>
    bool CanProcessIDocData(string dataType);
}
