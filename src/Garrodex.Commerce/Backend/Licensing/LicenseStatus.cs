/*
 * Lists the states a license can be in. Unknown, as value zero, is what an unset field holds.
 */
using System.Reflection;

namespace Garrodex.Commerce.Backend.Licensing
{
    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = true)]
    public enum LicenseStatus
    {
        Unknown,
        Valid,
        InvalidData,
        InvalidSignature,
        Disabled,
        Expired,
        RevokedWithReplacement,
        Replaced,
        Replaceable,
        RevokedWithoutReplacement,
        NotFound
    }
}
