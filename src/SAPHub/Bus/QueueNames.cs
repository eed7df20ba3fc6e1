/*
 * Holds the queue name strings for the SAP connector and controller.
 */
namespace SAPHub.Bus;

public class QueueNames
{
    public const string SAPConnector = "sapconnector";
    public const string Controller = "controller";
}
