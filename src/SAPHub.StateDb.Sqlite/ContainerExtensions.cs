/*
 * Registers a SQLite-backed state store. It first adds the general state store registrations. It
 * then maps StateStoreContext to the scoped SqliteStateStoreContext using the given connection
 * string. Only for in-memory connection strings does it also register a keep-alive.
 */
using System;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using SAPHub.Sqlite;
using SimpleInjector;
using SimpleInjector.Integration.ServiceCollection;

namespace SAPHub.StateDb.Sqlite
{
    public static class ContainerExtensions
    {
        /// <summary>
        /// Empty subclass that gives this store's keep-alive registration its own type argument.
        /// </summary>
        private class StateStoreSqliteKeepAliveOptions : SqliteKeepAliveOptions
        {
        }

        public static SimpleInjectorAddOptions RegisterSqliteStateStore(
            this SimpleInjectorAddOptions options,
            string connectionString)
        {
            options.RegisterStateStore();

            options.Services.AddDbContext<StateStoreContext, SqliteStateStoreContext>(
                b =>
                {
                    b.UseSqlite(connectionString);
                    b.ConfigureWarnings(x => x.Ignore(RelationalEventId.AmbientTransactionWarning));
                },
                ServiceLifetime.Scoped,
                ServiceLifetime.Scoped);

            var builder = new SqliteConnectionStringBuilder(connectionString);
            // An in-memory SQLite database is discarded when its last connection closes, so only
            // Mode=Memory strings get the keep-alive and file databases skip it.
            if (builder.Mode == SqliteOpenMode.Memory)
            {
                options.RegisterKeepAlive<StateStoreSqliteKeepAliveOptions>(connectionString);
            }

            return options;
        }
    }
}
