/*
 * Tags which request class a LicenseCommand payload holds. Unknown maps to no class, and
 * RequestSerializer rejects it.
 */
using System.Reflection;

namespace Garrodex.Commerce.Backend.Licensing
{
    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = true)]
    public enum LicenseCommandRequestType
    {
        Unknown,
        AcquireSingleInstanceLicense,
        VerifyLicense
    }
}
