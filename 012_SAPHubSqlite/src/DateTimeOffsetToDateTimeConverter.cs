using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace SAPHub.Sqlite;

public partial class DateTimeOffsetToDateTimeConverter : ValueConverter<DateTimeOffset, DateTime>
{
	public DateTimeOffsetToDateTimeConverter() : this((ConverterMappingHints?)null) { }
}

public class DateTimeOffsetUtcComparer : ValueComparer<DateTimeOffset>
{
	/// <summary>
	/// The hash is built from the same Ticks value the equality check uses, so values that compare
	/// equal always hash alike.
	/// </summary>
	public DateTimeOffsetUtcComparer() : base((a, b) => a.Ticks == b.Ticks, a => a.Ticks.GetHashCode()) { }
}
