/*
 * Implements the "install" command, which reads the license file named on the command line and
 * stores it through ILicenseService. GetLicenseFromFile parses the file, and a result with neither
 * a customer number nor an instance key is rejected. A result with only a customer number is saved
 * as the customer activation license, and one with an instance key is saved as a system license.
 * The handler returns 0 after saving and -1 for a missing or invalid file.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using System.CommandLine.IO;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace SAPHub.Licensing;

[ExcludeFromCodeCoverage]
public class InstallLicenseCommand : Command
{
    public InstallLicenseCommand() : base("install", "Installs a new license file")
    {
        AddArgument(new Argument<FileInfo>("fileName"));
    }

    internal class Handler : ICommandHandler
    {
        private readonly ILicenseService _licenseService;

        public FileInfo FileName { get; set; } = null!;

        public Handler(ILicenseService licenseService)
        {
            _licenseService = licenseService;
        }
            
        public int Invoke(InvocationContext context)
        {
            return InvokeAsync(context).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Runs synchronously and wraps the exit code in a completed task, so the blocking wait in
        /// Invoke returns at once.
        /// </summary>
        public Task<int> InvokeAsync(InvocationContext context)
        {
            // This single pattern covers both a null argument and a path that does not exist.
            if (FileName is not { Exists: true })
            {
                context.Console.Error.WriteLine("Please provide a valid filename");
                return Task.FromResult(-1);
            }

            var license = _licenseService.GetLicenseFromFile(FileName.FullName);

            // Empty is tested first, and a license that parsed but carries neither key is also
            // rejected.
            if (license.Empty || (license is { HasCustomerNo: false, HasInstanceKey: false }))
            {
                context.Console.Error.WriteLine("File '"+FileName.FullName+"' is not a valid license file.");
                return Task.FromResult(-1);
            }
            
            // A license with a customer number but no instance key is an activation license, which
            // the activate command later needs.
            if (!license.HasInstanceKey)
            {
                context.Console.WriteLine("License file contains activation license for customer no '"+license.CustomerNo+"'.");                
                _licenseService.SaveLicense(license);
                context.Console.WriteLine("SAPHub activation license was saved. To request system licenses please use command 'activate <sysid>'.");
                return Task.FromResult(0);
            }

            context.Console.WriteLine("File contains license for SAP System ID '"+license.InstanceKey+"'.");            
            _licenseService.SaveLicense(license);
            context.Console.WriteLine("SAPHub License was saved.");
            return Task.FromResult(0);
        }
    }
}
