using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using SimpleInjector.Integration.ServiceCollection;

namespace SAPHub.AppDb.SqlServer;

public static class ContainerExtensions {
    public static SimpleInjectorAddOptions RegisterSqlServerAppData(this SimpleInjectorAddOptions options, string connectionString) {
        options.RegisterAppData();

        // Registers the SQL Server context as the AppDataContext service, so consumers resolve the
        // base type.
        options.Services.AddDbContext<AppDataContext, SqlServerAppDataContext>(b => {
            b.UseSqlServer(connectionString);
            // Ambient transactions are ignored here rather than raising a warning.
            b.ConfigureWarnings(x => x.Ignore(RelationalEventId.AmbientTransactionWarning));
        });

        return options;
    }
}
