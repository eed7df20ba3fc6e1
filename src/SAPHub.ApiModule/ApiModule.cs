using System.Reflection;
using CalmeRia.Messages;
using Garrodex.Rebus.Configuration;
using Garrodex.Rebus.Operations;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Rebus.Bus;
using Rebus.Config;
using Rebus.Routing.TypeBased;
using SAPHub.Bus;
using SAPHub.StateDb.Sqlite;
using SimpleInjector;
using SimpleInjector.Integration.ServiceCollection;

namespace SAPHub.ApiModule;

/// <summary>
/// The REST API: hosts the operations controller with its Swagger description on the address of
/// Api:Urls, keeps the operations in the state store and sends each command as an operation task to
/// the queue of its recipient.
/// </summary>
public class ApiModule
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddControllers().AddApplicationPart(typeof(ApiModule).Assembly);
        services.AddSwaggerGen(c => c.EnableAnnotations());
    }

    public void AddSimpleInjector(SimpleInjectorAddOptions options, IConfiguration configuration)
    {
        options.AddAspNetCore().AddControllerActivation();
        options.AddLogging();
        options.RegisterSqliteStateStore(configuration["StateStore:ConnectionString"]);
    }

    public void ConfigureContainer(IServiceProvider serviceProvider, Container container)
    {
        container.ConfigureRebus(configurer => configurer
            .Transport(t => serviceProvider.GetRequiredService<IRebusTransportConfigurer>().Configure(t, "api"))
            .Routing(r =>
            {
                var router = r.TypeBased();
                foreach (var commandType in typeof(CalmeRiaCommand).Assembly.GetExportedTypes())
                {
                    var recipient = commandType.GetCustomAttribute<CalmeRiaCommandAttribute>()?.Recipient;
                    if (recipient is not null)
                        router.Map(typeof(OperationTask<>).MakeGenericType(commandType),
                            recipient == MessageRecipient.Local ? QueueNames.Controller : QueueNames.SAPConnector);
                }
            })
            .Start());
        container.Register<IMessageEnricher, DefaultMessageEnricher>();
        container.Register<IOperationDispatcher>(() => new OperationDispatcher(container.GetInstance<IBus>(),
            container.GetInstance<IOperationStore>(), container.GetInstance<IMessageEnricher>(), QueueNames.Controller),
            Lifestyle.Scoped);
    }

    public void ConfigureWebHost(IWebHostBuilder webHost, IConfiguration configuration)
    {
        webHost.UseUrls(configuration["Api:Urls"] ?? "http://127.0.0.1:5080");
    }

    public void Configure(IApplicationBuilder app)
    {
        app.UseSwagger();
        app.UseSwaggerUI();
        app.UseRouting();
        app.UseEndpoints(endpoints => endpoints.MapControllers());
    }
}
