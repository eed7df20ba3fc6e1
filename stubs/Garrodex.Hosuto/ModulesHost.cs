// Stand-in replacement for the maker's Garrodex.Hosuto modules host, written from this project's
// callers only: every module runs in a host of its own with its own SimpleInjector container, inside
// the lifetime of the process's host.
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SimpleInjector;
using SimpleInjector.Integration.ServiceCollection;

namespace Garrodex.Hosuto.Modules.Hosting
{
    public static class ModulesHost
    {
        /// <summary>The process's host: configuration, logging and the hosted modules.</summary>
        public static IHostBuilder CreateDefaultBuilder(string[] args) => Host.CreateDefaultBuilder(args);
    }

    public record ModuleDefinition(Type ModuleType, object[] Arguments);

    public static class ModulesHostBuilderExtensions
    {
        public static IHostBuilder HostModule<TModule>(this IHostBuilder builder) => builder.HostModule(typeof(TModule));

        /// <summary>
        /// Hosts a module. It is created from the process's services and the given arguments; its
        /// public ConfigureServices, AddSimpleInjector, ConfigureContainer, ConfigureWebHost and
        /// Configure methods are called with the arguments they ask for. A module with Configure
        /// runs a web host.
        /// </summary>
        public static IHostBuilder HostModule(this IHostBuilder builder, Type moduleType, params object[] arguments)
            => builder.ConfigureServices(services =>
            {
                services.AddSingleton(new ModuleDefinition(moduleType, arguments));
                services.AddHostedService<ModulesHostedService>();
            });
    }

    /// <summary>Starts the module hosts in the order they were added and stops them in reverse.</summary>
    internal class ModulesHostedService(IServiceProvider services, IEnumerable<ModuleDefinition> modules,
        IConfiguration configuration, ILoggerFactory loggerFactory, IHostEnvironment environment,
        Func<Container> createContainer) : IHostedService
    {
        private readonly List<IHost> _hosts = new();

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            foreach (var definition in modules)
            {
                var host = BuildModuleHost(definition);
                await host.StartAsync(cancellationToken);
                _hosts.Add(host);
            }
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            foreach (var host in Enumerable.Reverse(_hosts))
            {
                await host.StopAsync(cancellationToken);
                host.Dispose();
            }
            _hosts.Clear();
        }

        private IHost BuildModuleHost(ModuleDefinition definition)
        {
            var module = ActivatorUtilities.CreateInstance(services, definition.ModuleType, definition.Arguments);
            var container = createContainer();

            var builder = new HostBuilder()
                .UseContentRoot(environment.ContentRootPath)
                .UseEnvironment(environment.EnvironmentName)
                .ConfigureAppConfiguration(c => c.AddConfiguration(configuration))
                .ConfigureServices((context, moduleServices) =>
                {
                    moduleServices.AddSingleton<IHostLifetime, ModuleLifetime>();
                    moduleServices.AddSingleton(loggerFactory);
                    moduleServices.AddLogging();
                    moduleServices.AddSingleton(container);
                    Invoke(module, "ConfigureServices", services, moduleServices, context.Configuration);
                    moduleServices.AddSimpleInjector(container, options =>
                        Invoke(module, "AddSimpleInjector", services, options, context.Configuration));
                });

            if (FindMethod(module, "Configure") is not null)
                builder.ConfigureWebHostDefaults(web =>
                {
                    Invoke(module, "ConfigureWebHost", services, web, configuration);
                    web.Configure(app => Invoke(module, "Configure", services, app, configuration));
                    web.UseSetting(WebHostDefaults.ApplicationKey, environment.ApplicationName);
                });

            var host = builder.Build();
            host.Services.UseSimpleInjector(container);
            Invoke(module, "ConfigureContainer", services, container, configuration);
            return host;
        }

        /// <summary>A module's host starts and stops with the process's host, not on its own.</summary>
        private class ModuleLifetime : IHostLifetime
        {
            public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
            public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        }

        /// <summary>The module's method of that name declared closest to its own type.</summary>
        private static MethodInfo FindMethod(object module, string name)
            => module.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.Name == name)
                .OrderBy(m => Enumerable.Range(0, 20).TakeWhile(i => Ancestor(module.GetType(), i) != m.DeclaringType).Count())
                .FirstOrDefault();

        private static Type Ancestor(Type type, int generations)
            => generations == 0 || type is null ? type : Ancestor(type.BaseType, generations - 1);

        private static void Invoke(object module, string name, IServiceProvider services, params object[] available)
        {
            var method = FindMethod(module, name);
            if (method is null)
                return;
            var arguments = method.GetParameters()
                .Select(p => p.ParameterType == typeof(IServiceProvider)
                    ? services
                    : available.FirstOrDefault(p.ParameterType.IsInstanceOfType) ?? services.GetRequiredService(p.ParameterType))
                .ToArray();
            method.Invoke(module, arguments);
        }
    }
}

namespace Garrodex.Hosuto.SimpleInjector.Hosting
{
    using global::SimpleInjector;
    using global::SimpleInjector.Lifestyles;

    public static class SimpleInjectorHostBuilderExtensions
    {
        /// <summary>
        /// Each module gets a SimpleInjector container of its own, scoped per async flow; it is
        /// verified by its use, not on the first resolve.
        /// </summary>
        public static IHostBuilder UseSimpleInjector(this IHostBuilder builder)
            => builder.ConfigureServices(services => services.AddSingleton<Func<Container>>(() => new Container
            {
                Options = { DefaultScopedLifestyle = new AsyncScopedLifestyle(), EnableAutoVerification = false }
            }));
    }
}
