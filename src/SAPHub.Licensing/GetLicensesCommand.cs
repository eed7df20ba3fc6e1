/*
 * Implements the "list" command, which prints the customer activation license, if there is one,
 * and the SAP system ids that have licenses installed. With --check it then calls
 * VerifyAndUpdateLicense for each system in turn, passing the command's logger and awaiting each
 * call before the next. Every path shown returns exit code 0, including when nothing is installed.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;

namespace SAPHub.Licensing;

[ExcludeFromCodeCoverage]
public class GetLicensesCommand : Command
{
    public GetLicensesCommand() : base("list", "Lists and (optional) checks all installed licenses")
    {
        AddOption(new Option<bool>(
            ["--check", "-c"],
            () => false,
            "Check licenses online"));
    }

    internal class Handler :  ICommandHandler
    {
        private readonly ILicenseService _licenseService;
        private readonly ILogger<GetLicensesCommand> _logger;

        public bool Check { get; set; }

        public Handler(ILicenseService licenseService, ILogger<GetLicensesCommand> logger)
        {
            _licenseService = licenseService;
            _logger = logger;
        }
            
        public int Invoke(InvocationContext context)
        {
            return InvokeAsync(context).GetAwaiter().GetResult();
        }

        public async Task<int> InvokeAsync(InvocationContext context)
        {
            var license = _licenseService.GetCustomerLicense();
            if(!license.Empty)
                context.Console.WriteLine($"Found a activation license for customer no '{license.CustomerNo}'");
                
            // ToArray takes a single snapshot, so the systems that are printed and the systems
            // that are checked are the same.
            var licensedSystems = _licenseService.GetLicensedSystems().ToArray();

            if (!licensedSystems.Any())
            {
                context.Console.WriteLine($"No SAP System licenses installed.");
                return 0;
            }

            context.Console.WriteLine($"SAP System licenses:");
            foreach (var sysId in licensedSystems)
                context.Console.WriteLine($"  - System {sysId}");

            // Without --check the command stops after listing and makes no network calls.
            if (!Check || licensedSystems.Length == 0)
                return 0;

            context.Console.WriteLine("\nChecking validity of installed licenses:");

            // Systems are verified one after another, and what each check prints or stores is left
            // to VerifyAndUpdateLicense.
            foreach (var sysId in licensedSystems)
            {
                context.Console.WriteLine($"  - System {sysId}");
                await _licenseService.VerifyAndUpdateLicense(sysId, _logger);
            }
                
            return 0;
        }
    }
}
