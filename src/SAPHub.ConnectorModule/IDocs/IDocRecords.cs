using LanguageExt;

namespace SAPHub.ConnectorModule.IDocs;

/// <summary>
/// The control record of one IDoc: its number, message type and IDoc type.
/// </summary>
public record IDocControlRecord(string DocNumber, string MessageType, string IDocType);

/// <summary>
/// One segment of an IDoc: its name, number, parent segment number (0 for a root) and its
/// fixed-width data.
/// </summary>
public record IDocDataRecord(string DocNumber, string Segment, int SegmentNumber, int ParentSegment, string Data);

/// <summary>
/// An IDoc that could not be parsed; it carries the control record and the reason.
/// </summary>
public record ErrorIDocRecord : IDocRecord
{
    public ErrorIDocRecord(IDocControlRecord controlRecord, string errorMessage)
        : base(controlRecord, [], [])
    {
        ErrorMessage = errorMessage;
    }

    public string ErrorMessage { get; }
}

/// <summary>
/// The records extracted from the IDocs of one transaction for one kind of data.
/// </summary>
public record ExtractedIDocData(string DataType, object[] Records);
