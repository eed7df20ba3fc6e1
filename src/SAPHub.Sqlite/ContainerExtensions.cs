/*
 * Registers a SQLite keep-alive hosted service and its options instance in a SimpleInjector
 * container.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SimpleInjector;
using SimpleInjector.Integration.ServiceCollection;

namespace SAPHub.Sqlite;

public static class ContainerExtensions
{
	/// <summary>
	/// Returns the same options so calls chain; TOptions needs a parameterless constructor because
	/// it is created here.
	/// </summary>
	public static SimpleInjectorAddOptions RegisterKeepAlive<TOptions>(this SimpleInjectorAddOptions options, string connectionString)
		where TOptions : SqliteKeepAliveOptions, new()
	{
		var keepAliveOptions = new TOptions {ConnectionString = connectionString};
		options.Container.RegisterInstance(keepAliveOptions);
		options.AddHostedService<SqliteKeepAliveService<TOptions>>();
		return options;
	}
}
