/*
 * Base class for command messages, with an optional Id and an AcceptedFormat that JSON carries as
 * its name rather than a number.
 */
using System.Text.Json.Serialization;

namespace CalmeRia.Messages;

public class CalmeRiaCommand
{
    public Guid? Id { get; set; }
    public AcceptedFormat? AcceptedFormat { get; set; }
}

[JsonConverterAttribute(typeof(JsonStringEnumConverter))]
public enum AcceptedFormat
{
    List,
    Annotated
}
