namespace SAPHub.ConnectorModule;

/// <summary>
/// The kinds of commands a connected SAP system serves; each role is served by one system only.
/// </summary>
public enum SAPConnectorRole
{
    ERP,
    HCM
}
