/*
 * Registers the app data layer with SimpleInjector, choosing SQLite or SQL Server from the
 * supplied options.
 */
using Microsoft.Data.Sqlite;
using SimpleInjector;
using SimpleInjector.Integration.ServiceCollection;
using SAPHub.AppDb.Sqlite;
using SAPHub.AppDb.SqlServer;

namespace SAPHub.AppDb.Config;

public static class ContainerExtensions
{
	public static SimpleInjectorAddOptions RegisterAppData(this SimpleInjectorAddOptions options, AppDataOptions appDataOptions)
	{
		if (string.IsNullOrEmpty(appDataOptions.ConnectionString))
		{
			// A named in-memory database with shared cache lets every connection under that name
			// see the same data, which lasts only while one stays open.
			var connectionString = new SqliteConnectionStringBuilder()
			{
				DataSource = "appdb",
				Mode = SqliteOpenMode.Memory,
				Cache = SqliteCacheMode.Shared,
				ForeignKeys = true,
			}.ToString();
			// An in-memory database starts empty, so schema creation is forced on, and the
			// caller's options object is changed too.
			appDataOptions.Migrate = true;
			options.RegisterSqliteAppData(connectionString);
			// Added after the keep-alive service, so the in-memory database is held open before its
			// schema is created.
			if (appDataOptions.Migrate) options.AddHostedService<AppDataSchemaService>();
			return options;
		}

		options.RegisterSqlServerAppData(appDataOptions.ConnectionString);
		// For SQL Server the schema is created only when the caller asked for it.
		if (appDataOptions.Migrate) options.AddHostedService<AppDataSchemaService>();
		return options;
	}
}
