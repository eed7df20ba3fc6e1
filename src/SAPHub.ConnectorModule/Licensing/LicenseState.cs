namespace SAPHub.Licensing;

/// <summary>
/// Represents the different states a license can be in
/// </summary>
public enum LicenseState
{
    /// <summary>
    /// License is active and valid for the current date
    /// </summary>
    Valid,
    
    /// <summary>
    /// License has expired
    /// </summary>
    Expired,
    
    /// <summary>
    /// License has been revoked or is otherwise invalid
    /// </summary>
    Invalid,
    
    /// <summary>
    /// License signature is valid but not yet activated
    /// </summary>
    ActivationRequired
}
