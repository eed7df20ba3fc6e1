/*
 * Declares a product-specific license state check and a plain validity flag.
 */
using SAPHub.Licensing;

internal interface ILicenseValidator
{
    LicenseState Validate(string productId);

    bool IsValid();
}
