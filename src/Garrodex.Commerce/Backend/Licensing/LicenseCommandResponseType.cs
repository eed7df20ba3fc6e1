/*
 * Tags which response class a LicenseCommandResponse payload holds. ResponseSerializer rejects
 * Unknown.
 */
using System.Reflection;

namespace Garrodex.Commerce.Backend.Licensing
{
    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = true)]
    public enum LicenseCommandResponseType
    {
        Unknown,
        AcquireLicense,
        VerifyLicense,
    }
}
