/*
 * Builds the command tree with the list, install and activate commands and runs it inside a
 * generic host. The host registers FileSystemService and LicenseService as singletons and maps
 * each command to its nested Handler, creating that handler with its constructor dependencies
 * injected. The value returned by the chosen handler becomes the process exit code.
 */
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.Hosting;
using System.CommandLine.Parsing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SAPHub.Licensing;

internal class Program
{
    internal static async Task<int> Main(string[] args)
    {
        var rootCommand = new RootCommand("");
        rootCommand.AddCommand(new GetLicensesCommand());
        rootCommand.AddCommand(new InstallLicenseCommand());
        rootCommand.AddCommand(new ActivateLicenseCommand());
            
        // UseDefaults adds the standard help, version and parse-error handling of
        // System.CommandLine around the hosted commands.
        return await new CommandLineBuilder(rootCommand)
                      .UseHost(    _ => new HostBuilder(), builder =>
                      {
                          // Logging below Error is filtered out for the Microsoft.Hosting
                          // categories, so host lifetime messages don't mix with the command's
                          // console output.
                          builder
                              .ConfigureDefaults(args)
                              .ConfigureLogging(l=>l.AddFilter("Microsoft.Hosting", LogLevel.Error))
                              .ConfigureServices((_, services)=>
                              {
                                  // With singleton registration, each service is created once per
                                  // run and shared by every handler that asks for it.
                                  services.AddSingleton<IFileSystemService, FileSystemService>();
                                  services.AddSingleton<ILicenseService, LicenseService>();
                              })
                              .UseCommandHandler<GetLicensesCommand, GetLicensesCommand.Handler>()
                              .UseCommandHandler<InstallLicenseCommand, InstallLicenseCommand.Handler>()
                              .UseCommandHandler<ActivateLicenseCommand, ActivateLicenseCommand.Handler>();
                      })
                      .UseDefaults()
                      .Build()
                      .InvokeAsync(args);
    }
}
