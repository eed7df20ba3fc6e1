/*
 * Gives the state store's entity sets the generic Ardalis specification repository, which queries
 * and saves through StateStoreContext.
 */
using Ardalis.Specification;
using Ardalis.Specification.EntityFrameworkCore;

namespace SAPHub.StateDb;

public interface IStateStoreRepository<T> : IRepositoryBase<T> where T : class
{
}

public class StateStoreRepository<T>(StateStoreContext dbContext) : RepositoryBase<T>(dbContext), IStateStoreRepository<T>
    where T : class
{
}
