namespace SAPHub.ConnectorModule.Settings;

/// <summary>
/// The "Api" settings section that the connector reads.
/// </summary>
public class ApiSettings
{
    public NotificationType[]? NotificationTypes { get; set; }
}

/// <summary>
/// The layout in which notifications of one type are sent: "flattened", or the default.
/// </summary>
public class NotificationType
{
    public string? Name { get; set; }
    public string? ExtensionDataFormat { get; set; }
}
