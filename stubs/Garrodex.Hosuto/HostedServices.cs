// Stand-in replacement for the maker's Garrodex.Hosuto hosted-service handlers, written from this
// project's callers only: work that runs in a module's SimpleInjector container when the module starts.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SimpleInjector;
using SimpleInjector.Lifestyles;

namespace Garrodex.Hosuto.HostedServices;

public interface IHostedServiceHandler
{
    Task Execute(CancellationToken stoppingToken);
}

public record HostedHandlerRegistration(Type HandlerType);

public static class HostedHandlerExtensions
{
    /// <summary>Adds a handler that SimpleInjectorContainingHostedService resolves and executes.</summary>
    public static IServiceCollection AddHostedHandler<THandler>(this IServiceCollection services)
        where THandler : class, IHostedServiceHandler
        => services.AddSingleton(new HostedHandlerRegistration(typeof(THandler)));
}

/// <summary>
/// Resolves each added handler from the module's container, in a scope of its own, and executes it.
/// </summary>
public class SimpleInjectorContainingHostedService(Container container, IEnumerable<HostedHandlerRegistration> handlers)
    : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        foreach (var registration in handlers)
        {
            await using var scope = AsyncScopedLifestyle.BeginScope(container);
            await ((IHostedServiceHandler)container.GetInstance(registration.HandlerType)).Execute(stoppingToken);
        }
    }
}
