/*
 * Main points the working directory at the application folder, builds a bootstrap Serilog logger
 * from JSON settings, logs the product version, prepares the RFC library path and then builds and
 * runs the host from CreateHostBuilder. StartupConfiguration builds a short-lived default host
 * with extra environment variables and passes its services to a selector.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using SAPHub.ApiModule;

using Garrodex.Hosuto.Modules.Hosting;
using Garrodex.Hosuto.SimpleInjector.Hosting;
using SAPHub.ControllerModule;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
// ReSharper disable StringLiteralTypo

namespace SAPHub
{
    partial class Program
    {
        static async Task Main(string[] args)
        {
            // Explicitly set the current directory to the base directory
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;

            // appsettings.json is required, while the environment file named by DOTNET_ENVIRONMENT
            // (default "Production") is optional; both resolve from the directory set above.
            var loggerConfig = new ConfigurationBuilder()
                .SetBasePath(System.IO.Directory.GetCurrentDirectory())
                .AddJsonFile("appsettings.json", optional: false)
                .AddJsonFile($"appsettings.{Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") ?? "Production"}.json", optional: true)
                .Build();

            Log.Logger = new LoggerConfiguration()
                .ReadFrom.Configuration(configuration: loggerConfig)
                .CreateBootstrapLogger();

            var assemblyInformation = FileVersionInfo.GetVersionInfo(typeof(Program).Assembly.Location);

            Log.Logger.Information("Starting SAPHub Q-Chess {version}", assemblyInformation.ProductVersion);

            ConnectorModule.RfcLibraryHelper.EnsurePathVariable();

            await CreateHostBuilder(args).Build().RunAsync();
        }

        private static T StartupConfiguration<T>(string[] args,
            Func<IServiceProvider, T> selectResult)
        {
            // The host is disposed on return, so the selected result should not depend on it
            // staying alive.
            using var host =
                Host.CreateDefaultBuilder(args)
                    .ConfigureAppConfiguration(config =>
                    {
                        // The prefix is stripped, so QCHESSSAP_Foo becomes key Foo.
                        config.AddEnvironmentVariables("QCHESSSAP_");
                    })
                    .Build();

            return selectResult(host.Services);
        }
    }
}
