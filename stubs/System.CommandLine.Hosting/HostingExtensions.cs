// Stand-in replacement for System.CommandLine.Hosting (not served here): written from this project's
// callers only. UseHost builds and runs a host for each invocation; UseCommandHandler<TCommand,THandler>
// makes THandler, built from the host's services, the handler of TCommand, with its properties bound
// from the command's options and arguments by name (NamingConventionBinder's ModelBinder).
using System.CommandLine.Builder;
using System.CommandLine.Invocation;
using System.CommandLine.NamingConventionBinder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace System.CommandLine.Hosting;

public static class HostingExtensions
{
    public static CommandLineBuilder UseHost(this CommandLineBuilder builder,
        Func<string[], IHostBuilder> hostBuilderFactory, Action<IHostBuilder> configureHost)
    {
        return builder.AddMiddleware(async (context, next) =>
        {
            var hostBuilder = hostBuilderFactory(context.ParseResult.UnmatchedTokens.ToArray());
            hostBuilder.Properties[typeof(InvocationContext)] = context;
            hostBuilder.ConfigureServices(services => services.AddSingleton(context.Console));
            configureHost(hostBuilder);

            using var host = hostBuilder.Build();
            context.BindingContext.AddService(typeof(IHost), _ => host);
            await host.StartAsync(context.GetCancellationToken());
            await next(context);
            await host.StopAsync();
        });
    }

    public static IHostBuilder UseCommandHandler<TCommand, THandler>(this IHostBuilder builder)
        where TCommand : Command
        where THandler : class, ICommandHandler
    {
        builder.ConfigureServices(services => services.AddTransient<THandler>());

        var context = (InvocationContext)builder.Properties[typeof(InvocationContext)];
        if (context.ParseResult.CommandResult.Command is TCommand command)
            command.Handler = new HostedHandler<THandler>();

        return builder;
    }

    private class HostedHandler<THandler> : ICommandHandler where THandler : class, ICommandHandler
    {
        public int Invoke(InvocationContext context) => InvokeAsync(context).GetAwaiter().GetResult();

        public Task<int> InvokeAsync(InvocationContext context)
        {
            var host = (IHost)context.BindingContext.GetService(typeof(IHost));
            var handler = host.Services.GetRequiredService<THandler>();
            new ModelBinder<THandler>().UpdateInstance(handler, context.BindingContext);
            return handler.InvokeAsync(context);
        }
    }
}
