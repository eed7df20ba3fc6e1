/*
 * Wires the state store into a module's SimpleInjector container and its host. The repository and
 * the operation store are registered in the container, while a hosted lifecycle service opens a
 * scope of the Microsoft service provider at the started stage, resolves StateStoreContext there
 * and ensures the database. StateStoreContext therefore has to be registered in that service
 * provider, or GetRequiredService throws.
 */
using Garrodex.Rebus.Operations;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SAPHub.StateDb.Workflows;
using SimpleInjector;
using SimpleInjector.Integration.ServiceCollection;

namespace SAPHub.StateDb;

public static class ContainerExtensions
{
    /// <summary>
    /// Registers the state store's repositories and operation store, one per scope, and creates its
    /// schema once the host has started its services (so a kept-alive in-memory database exists).
    /// </summary>
    public static SimpleInjectorAddOptions RegisterStateStore(this SimpleInjectorAddOptions options)
    {
        // The open generic registration serves every entity type, each closed repository type
        // getting its own instance per scope.
        options.Container.Register(typeof(IStateStoreRepository<>), typeof(StateStoreRepository<>), Lifestyle.Scoped);
        options.Container.Register<IOperationStore, OperationStore>(Lifestyle.Scoped);
        options.Services.AddHostedService<StateStoreSchemaService>();
        return options;
    }

    private class StateStoreSchemaService(IServiceProvider services) : IHostedLifecycleService
    {
        public async Task StartedAsync(CancellationToken cancellationToken)
        {
            // Disposing the scope after the call releases the context used only for the schema.
            using var scope = services.CreateScope();
            // EnsureCreatedAsync does nothing when the database already exists, so a changed model
            // is not applied to it.
            await scope.ServiceProvider.GetRequiredService<StateStoreContext>().Database.EnsureCreatedAsync(cancellationToken);
        }

        /// <summary>
        /// The other lifecycle stages have no work.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StartingAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StoppingAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StoppedAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
