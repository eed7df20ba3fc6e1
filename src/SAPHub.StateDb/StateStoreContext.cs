using Microsoft.EntityFrameworkCore;
using SAPHub.StateDb.Model;

namespace SAPHub.StateDb;

/// <summary>
/// The operations and the pages of their results. Each database provider supplies its own options.
/// </summary>
public abstract class StateStoreContext : DbContext
{
    protected StateStoreContext(DbContextOptions options) : base(options)
    {
    }

    public DbSet<OperationModel> Operations { get; set; }

    public DbSet<ResultPageModel> ResultPages { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<OperationModel>().HasKey(x => x.Id);
        modelBuilder.Entity<ResultPageModel>().HasKey(x => x.Id);
        modelBuilder.Entity<ResultPageModel>().HasIndex(x => new { x.OperationId, x.PageNo }).IsUnique();
    }
}
