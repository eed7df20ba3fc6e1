using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using SimpleInjector;
using SimpleInjector.Lifestyles;

namespace SAPHub.AppDb.Config;

/// <summary>
/// Creates the application database's schema when the host starts; RegisterAppData adds it when
/// AppDataOptions.Migrate is set, after the database's own registrations.
/// </summary>
public sealed class AppDataSchemaService(Container container) : IHostedService
{
	public async Task StartAsync(CancellationToken cancellationToken)
	{
		await using var scope = AsyncScopedLifestyle.BeginScope(container);
		await container.GetInstance<AppDataContext>().Database.EnsureCreatedAsync(cancellationToken);
	}

	public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
