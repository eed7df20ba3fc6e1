using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace SAPHub.Sqlite;

public partial class DateTimeOffsetToDateTimeConverter
{
	/// <summary>
	/// Stores a DateTimeOffset as its UTC DateTime and reads it back as a UTC DateTimeOffset.
	/// </summary>
	public DateTimeOffsetToDateTimeConverter(ConverterMappingHints? mappingHints)
		: base(v => v.UtcDateTime, v => new DateTimeOffset(DateTime.SpecifyKind(v, DateTimeKind.Utc)), mappingHints) { }
}
