/*
 * Holds the app database connection string and whether its schema is created at startup.
 */
namespace SAPHub.AppDb.Config;

public class AppDataOptions()
{
	public string? ConnectionString { get; set; }
	public bool Migrate { get; set; } = false;
}
