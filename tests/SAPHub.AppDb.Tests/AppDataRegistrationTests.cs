/*
 * Registers the app data with default options through SimpleInjector, bridged into a Microsoft
 * service provider, and starts the provider's hosted services by hand. It then checks that an
 * in-memory database with its schema is ready: a row added in one scope is counted from another.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SAPHub.AppDb.Config;
using SAPHub.AppDb.Model;
using SimpleInjector;
using SimpleInjector.Lifestyles;
using Xunit;

namespace SAPHub.AppDb.Tests;

public class AppDataRegistrationTests
{
    [Fact]
    public async Task RegisterAppData_WithoutConnectionString_CreatesTheInMemorySchemaAtStartup()
    {
        var appDataOptions = new AppDataOptions();
        await using var container = new Container();
        var services = new ServiceCollection();
        services.AddSimpleInjector(container, options => options.RegisterAppData(appDataOptions));
        await using var provider = services.BuildServiceProvider();
        // UseSimpleInjector wires the container to the provider, and must run before the
        // provider's hosted services are resolved and started.
        provider.UseSimpleInjector(container);

        // Started in their registration order, as the generic host does.
        foreach (var hostedService in provider.GetServices<IHostedService>())
            await hostedService.StartAsync(CancellationToken.None);

        // Default options carry no connection string, and RegisterAppData is expected to have
        // turned Migrate on for them.
        Assert.True(appDataOptions.Migrate);
        await using (AsyncScopedLifestyle.BeginScope(container))
        {
            var repository = container.GetInstance<IAppDataRepository<Employee>>();
            await repository.AddAsync(new Employee { EmployeeNo = "00000001" });
        }
        // A fresh scope gets a fresh repository, so a count of 1 shows that the row reached the
        // shared database and was not just tracked.
        await using (AsyncScopedLifestyle.BeginScope(container))
            Assert.Equal(1, await container.GetInstance<IAppDataRepository<Employee>>().CountAsync());
    }
}
