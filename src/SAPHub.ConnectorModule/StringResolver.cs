using System.Globalization;

namespace SAPHub.ConnectorModule;

/// <summary>
/// Stand-in for the resolver of the strings that the code hides: it decodes nothing and returns
/// the number itself as text, which the settings and the SAP stand-in use as it is.
/// </summary>
public static class StringResolver
{
    public static string ars(int n) => n.ToString(CultureInfo.InvariantCulture);
}
