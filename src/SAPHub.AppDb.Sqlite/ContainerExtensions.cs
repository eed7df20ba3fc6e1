/*
 * Wires SQLite application data into SimpleInjector: the shared app-data registrations, an EF Core
 * AppDataContext served by SqliteAppDataContext, and a keep-alive for in-memory connection
 * strings.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using SAPHub.AppDb.Sqlite;
using SAPHub.Sqlite;
using SimpleInjector;
using SimpleInjector.Integration.ServiceCollection;

namespace SAPHub.AppDb.Sqlite;

public static class ContainerExtensions {
    public static SimpleInjectorAddOptions RegisterSqliteAppData(this SimpleInjectorAddOptions options, string connectionString) {
        options.RegisterAppData();

        options.Services.AddDbContext<AppDataContext, SqliteAppDataContext>(b => {
            b.UseSqlite(connectionString);
            // Stops EF Core from raising its ambient-transaction warning for this context.
            b.ConfigureWarnings(x => x.Ignore(RelationalEventId.AmbientTransactionWarning));
        });

        // An in-memory SQLite database disappears when its last connection closes, so the
        // keep-alive is registered only in this mode.
        if (new SqliteConnectionStringBuilder(connectionString).Mode == SqliteOpenMode.Memory) {
            options.RegisterKeepAlive<AppDataSqliteKeepAliveOptions>(connectionString);
        }

        return options;
    }

    private class AppDataSqliteKeepAliveOptions : SqliteKeepAliveOptions;
}
