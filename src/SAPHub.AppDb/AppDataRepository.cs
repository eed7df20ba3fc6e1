/*
 * Exposes Ardalis RepositoryBase over AppDataContext for any entity type, so reads and writes are
 * driven by Specification objects.
 */
using Ardalis.Specification;
using Ardalis.Specification.EntityFrameworkCore;

namespace SAPHub.AppDb;

public interface IAppDataRepository<T> : IRepositoryBase<T> 
    where T : class { }

public class AppDataRepository<T> : RepositoryBase<T>, IAppDataRepository<T> where T : class
{
    public AppDataRepository(AppDataContext dbContext) : base(dbContext)
    {
    }
}
