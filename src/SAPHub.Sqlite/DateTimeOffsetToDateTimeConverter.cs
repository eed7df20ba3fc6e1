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
	/// The hash is built from the same UtcTicks value the equality check uses, so values that compare
	/// equal always hash alike.
	/// </summary>
	public DateTimeOffsetUtcComparer() : base((a, b) => a.UtcTicks == b.UtcTicks, a => a.UtcTicks.GetHashCode()) { }
}
