/*
 * Keeps one SQLite connection open while the host runs: opened at start, closed at stop, built
 * from the options' connection string.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;

namespace SAPHub.Sqlite;

public abstract class SqliteKeepAliveOptions
{
	public string ConnectionString { get; init; } = "";
}

public sealed class SqliteKeepAliveService<TOptions> : IHostedService
	where TOptions : SqliteKeepAliveOptions
{
	private readonly SqliteConnection _connection;

	public SqliteKeepAliveService(TOptions options)
	{
		// Constructing the connection does not open it; StartAsync does.
		_connection = new SqliteConnection(options.ConnectionString);
	}

	public async Task StartAsync(CancellationToken cancellationToken)
	{
		// The host's token can abort the open during startup.
		await _connection.OpenAsync(cancellationToken);
	}

	public Task StopAsync(CancellationToken cancellationToken)
	{
		// Closed at stop and opened again by the next start.
		return _connection.CloseAsync();
	}
}
