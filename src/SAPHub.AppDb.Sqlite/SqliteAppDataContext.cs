/*
 * Adapts the shared app-data context to SQLite by changing how DateTimeOffset properties are
 * stored.
 */
using Microsoft.EntityFrameworkCore;
using SAPHub.Sqlite;

namespace SAPHub.AppDb.Sqlite;

public class SqliteAppDataContext(DbContextOptions<SqliteAppDataContext> options) : AppDataContext(options) {
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder) {
        base.ConfigureConventions(configurationBuilder);
        // Covers every DateTimeOffset property in the model; the second type is the value comparer
        // EF Core uses for change tracking.
        configurationBuilder.Properties<DateTimeOffset>().HaveConversion<DateTimeOffsetToDateTimeConverter, DateTimeOffsetUtcComparer>();
    }
}
