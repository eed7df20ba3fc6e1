// Stand-in replacement for Ardalis.Specification.EntityFrameworkCore's RepositoryBase<T> (that package is not
// served here): written from this project's callers. It evaluates the specifications of the served
// Ardalis.Specification package against EF Core (includes, also filtered ones, then Where, order and paging
// through Ardalis' own evaluators). AddAsync, UpdateAsync and DeleteAsync save at once; other changes to
// tracked entities are written by SaveChangesAsync.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace Ardalis.Specification.EntityFrameworkCore;

public abstract class RepositoryBase<T> : IRepositoryBase<T> where T : class
{
    private readonly DbContext _dbContext;

    protected RepositoryBase(DbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public virtual async Task<T> AddAsync(T entity, CancellationToken cancellationToken = default)
    {
        _dbContext.Set<T>().Add(entity);
        await SaveChangesAsync(cancellationToken);
        return entity;
    }

    public virtual async Task<IEnumerable<T>> AddRangeAsync(IEnumerable<T> entities, CancellationToken cancellationToken = default)
    {
        _dbContext.Set<T>().AddRange(entities);
        await SaveChangesAsync(cancellationToken);
        return entities;
    }

    public virtual Task<int> UpdateAsync(T entity, CancellationToken cancellationToken = default)
    {
        _dbContext.Set<T>().Update(entity);
        return SaveChangesAsync(cancellationToken);
    }

    public virtual Task<int> UpdateRangeAsync(IEnumerable<T> entities, CancellationToken cancellationToken = default)
    {
        _dbContext.Set<T>().UpdateRange(entities);
        return SaveChangesAsync(cancellationToken);
    }

    public virtual Task<int> DeleteAsync(T entity, CancellationToken cancellationToken = default)
    {
        _dbContext.Set<T>().Remove(entity);
        return SaveChangesAsync(cancellationToken);
    }

    public virtual Task<int> DeleteRangeAsync(IEnumerable<T> entities, CancellationToken cancellationToken = default)
    {
        _dbContext.Set<T>().RemoveRange(entities);
        return SaveChangesAsync(cancellationToken);
    }

    public virtual async Task<int> DeleteRangeAsync(ISpecification<T> specification, CancellationToken cancellationToken = default)
        => await DeleteRangeAsync(await ListAsync(specification, cancellationToken), cancellationToken);

    public virtual Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        => _dbContext.SaveChangesAsync(cancellationToken);

    public virtual async Task<T> GetByIdAsync<TId>(TId id, CancellationToken cancellationToken = default) where TId : notnull
        => await _dbContext.Set<T>().FindAsync(new object[] { id }, cancellationToken);

    public virtual Task<T> FirstOrDefaultAsync(ISpecification<T> specification, CancellationToken cancellationToken = default)
        => ApplySpecification(specification).FirstOrDefaultAsync(cancellationToken);

    public virtual Task<TResult> FirstOrDefaultAsync<TResult>(ISpecification<T, TResult> specification, CancellationToken cancellationToken = default)
        => ApplySpecification(specification).FirstOrDefaultAsync(cancellationToken);

    public virtual Task<T> SingleOrDefaultAsync(ISingleResultSpecification<T> specification, CancellationToken cancellationToken = default)
        => ApplySpecification(specification).SingleOrDefaultAsync(cancellationToken);

    public virtual Task<TResult> SingleOrDefaultAsync<TResult>(ISingleResultSpecification<T, TResult> specification, CancellationToken cancellationToken = default)
        => ApplySpecification(specification).SingleOrDefaultAsync(cancellationToken);

    public virtual Task<List<T>> ListAsync(CancellationToken cancellationToken = default)
        => _dbContext.Set<T>().ToListAsync(cancellationToken);

    public virtual async Task<List<T>> ListAsync(ISpecification<T> specification, CancellationToken cancellationToken = default)
    {
        var list = await ApplySpecification(specification).ToListAsync(cancellationToken);
        return specification.PostProcessingAction is null ? list : specification.PostProcessingAction(list).ToList();
    }

    public virtual async Task<List<TResult>> ListAsync<TResult>(ISpecification<T, TResult> specification, CancellationToken cancellationToken = default)
    {
        var list = await ApplySpecification(specification).ToListAsync(cancellationToken);
        return specification.PostProcessingAction is null ? list : specification.PostProcessingAction(list).ToList();
    }

    public virtual Task<int> CountAsync(ISpecification<T> specification, CancellationToken cancellationToken = default)
        => ApplySpecification(specification, true).CountAsync(cancellationToken);

    public virtual Task<int> CountAsync(CancellationToken cancellationToken = default)
        => _dbContext.Set<T>().CountAsync(cancellationToken);

    public virtual Task<bool> AnyAsync(ISpecification<T> specification, CancellationToken cancellationToken = default)
        => ApplySpecification(specification, true).AnyAsync(cancellationToken);

    public virtual Task<bool> AnyAsync(CancellationToken cancellationToken = default)
        => _dbContext.Set<T>().AnyAsync(cancellationToken);

    public virtual IAsyncEnumerable<T> AsAsyncEnumerable(ISpecification<T> specification)
        => ApplySpecification(specification).AsAsyncEnumerable();

    /// <summary>
    /// Builds the query of a specification: its includes (a filtered include's lambda goes to EF as it is, so
    /// EF applies the filter), then Where, and unless criteria only, order, Skip and Take.
    /// </summary>
    protected virtual IQueryable<T> ApplySpecification(ISpecification<T> specification, bool evaluateCriteriaOnly = false)
    {
        // Unlike the Ardalis evaluator, this ignores a specification's search criteria and its
        // AsNoTracking, AsSplitQuery and IgnoreQueryFilters settings. Queries therefore keep the
        // context's tracking behaviour and global query filters.
        IQueryable<T> query = _dbContext.Set<T>();
        if (!evaluateCriteriaOnly)
        {
            foreach (var include in specification.IncludeExpressions)
            {
                var lambda = include.LambdaExpression;
                var typeArguments = include.Type == IncludeTypeEnum.Include
                    ? new[] { typeof(T), lambda.ReturnType }
                    : new[] { typeof(T), lambda.Parameters[0].Type, lambda.ReturnType };
                query = query.Provider.CreateQuery<T>(Expression.Call(typeof(EntityFrameworkQueryableExtensions),
                    include.Type.ToString(), typeArguments, query.Expression, Expression.Quote(lambda)));
            }
        }

        query = WhereEvaluator.Instance.GetQuery(query, specification);
        if (evaluateCriteriaOnly) return query;
        query = OrderEvaluator.Instance.GetQuery(query, specification);
        return PaginationEvaluator.Instance.GetQuery(query, specification);
    }

    protected virtual IQueryable<TResult> ApplySpecification<TResult>(ISpecification<T, TResult> specification)
    {
        var query = ApplySpecification((ISpecification<T>)specification);
        // With neither selector set, this fails with Queryable.Select's null-argument error,
        // whereas Ardalis throws its own selector-not-found exception. With both selectors set,
        // SelectorMany wins here, whereas Ardalis throws.
        return specification.SelectorMany is null
            ? query.Select(specification.Selector)
            : query.SelectMany(specification.SelectorMany);
    }
}
