/*
 * Supplies the SQLite EF Core context for the state store, adding one convention to the base
 * context's model: every DateTimeOffset property is stored through a DateTime converter with a UTC
 * comparer.
 */
using System;
using Microsoft.EntityFrameworkCore;
using SAPHub.Sqlite;

namespace SAPHub.StateDb.Sqlite
{
    public class SqliteStateStoreContext : StateStoreContext
    {
        public SqliteStateStoreContext(DbContextOptions<SqliteStateStoreContext> options) : base(options)
        {
        }

        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            base.ConfigureConventions(configurationBuilder);

            configurationBuilder.Properties<DateTimeOffset>()
                .HaveConversion<DateTimeOffsetToDateTimeConverter, DateTimeOffsetUtcComparer>();
        }
    }
}
