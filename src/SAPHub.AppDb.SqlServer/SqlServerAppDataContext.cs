using Microsoft.EntityFrameworkCore;

namespace SAPHub.AppDb.SqlServer;

public class SqlServerAppDataContext(DbContextOptions<SqlServerAppDataContext> options) : AppDataContext(options);
