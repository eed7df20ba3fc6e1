/*
 * Appends the application's base directory to PATH on Windows, or LD_LIBRARY_PATH elsewhere,
 * unless it is already there.
 */
using System.Runtime.InteropServices;

namespace SAPHub.ConnectorModule;

public static class RfcLibraryHelper
{
    public static void EnsurePathVariable()
    {
        var libraryPath = AppDomain.CurrentDomain.BaseDirectory;

        var usedVariable = "PATH";
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            usedVariable = "LD_LIBRARY_PATH";

        var currentPath = Environment.GetEnvironmentVariable(usedVariable);
        if (currentPath != null)
        {
            // This is a substring test, so a longer path containing the directory also counts as
            // present.
            if (currentPath.Contains(libraryPath)) return;

            // For example, on Linux "/usr/lib" becomes "/usr/lib:" followed by the base directory.
            if (!currentPath.EndsWith(Path.PathSeparator)) currentPath += Path.PathSeparator;
        }
        else
        {
            currentPath = string.Empty;
        }

        Environment.SetEnvironmentVariable(usedVariable, currentPath + libraryPath);
    }
}
