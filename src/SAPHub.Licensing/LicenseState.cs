namespace SAPHub.Licensing;

/// <summary>
/// Results a license check can return.
/// </summary>
public enum LicenseState
{
    Valid,
    Expired,
    Invalid,
    /// <summary>
    /// The license has a customer number but no instance key.
    /// </summary>
    ActivationRequired
}
