/*
 * Defines the "activate" command, which turns an installed customer activation license into a
 * license for one SAP system. The host binds the system id argument and the --temp flag to the
 * Handler's SysId and Temp properties by name, then calls InvokeAsync. The handler checks the id,
 * requires a customer license from ILicenseService, requests activation online and saves the
 * result. It returns 0 on success and -1 on any failure.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using System.CommandLine.IO;
using System.Diagnostics.CodeAnalysis;

namespace SAPHub.Licensing;

[ExcludeFromCodeCoverage]
public class ActivateLicenseCommand : Command
{
    public ActivateLicenseCommand() : base("activate", "Activates system SAP system license")
    {
        AddArgument(new Argument<string>("sysid", "SAP System Id"));

        AddOption(new Option<bool>(
            ["--temp", "-t"],
            () => false, 
            "installs a temporary (trial) license"));
    }

    internal class Handler : ICommandHandler
    {
        private readonly ILicenseService _licenseService;

        public string SysId { get; set; }

        public bool Temp { get; set; }

        public Handler(ILicenseService licenseService)
        {
            _licenseService = licenseService;
        }
        
        public int Invoke(InvocationContext context)
        {
            return InvokeAsync(context).GetAwaiter().GetResult();
        }

        public async Task<int> InvokeAsync(InvocationContext context)
        {
            // Only ids of exactly three characters pass, so "ab" or "   " is rejected before any
            // service call.
            if (string.IsNullOrWhiteSpace(SysId) || SysId.Length != 3)
            {
                context.Console.Error.WriteLine("Please provide a valid SAP System id.");
                return -1;
            }

            // Upper-casing makes "dev" and "DEV" request the same system.
            SysId = SysId.ToUpperInvariant();

            var license = _licenseService.GetCustomerLicense();
            if (license.Empty)
            {
                context.Console.Error.WriteLine("This commands requires a existing customer activation license.");
                return -1;
            }

            context.Console.WriteLine($"Requesting a new license for system '{SysId}' and customer no '{license.CustomerNo}'...");

            try
            {
                // An exception from either the request or the save lands in the catch below, so
                // the success line is printed only after both complete.
                var activatedLicense = await _licenseService.RequestLicenseActivation(SysId, Temp);

                _licenseService.SaveLicense(activatedLicense);

                context.Console.WriteLine("SAPHub License was activated and saved.");
            }
            catch(Exception ex)
            {
                context.Console.Error.WriteLine("Failed to activate license online.");
                context.Console.Error.WriteLine(ex.Message);
                return -1;
            }
            return 0;
        }
    }
}
