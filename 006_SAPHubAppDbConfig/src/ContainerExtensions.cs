using Microsoft.Data.Sqlite;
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
			// Shared cache lets every connection named appdb see the same in-memory database.
			var connectionString = new SqliteConnectionStringBuilder()
			{
				DataSource = "appdb",
				Mode = SqliteOpenMode.Memory,
				Cache = SqliteCacheMode.Shared,
				ForeignKeys = true,
			}.ToString();
			// An in-memory database starts empty on every run, so the schema must always be
			// created; this overwrites any configured value.
			appDataOptions.Migrate = true;
			options.RegisterSqliteAppData(connectionString);
			return options;
		}

		options.RegisterSqlServerAppData(appDataOptions.ConnectionString);
		return options;
	}
}
