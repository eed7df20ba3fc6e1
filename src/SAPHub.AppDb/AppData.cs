/*
 * Gives callers one scoped entry point to a single AppDataContext. For hands out generic
 * Specification-based repositories over that context, and the Load methods fill an entity's
 * navigations after it has been fetched. SaveChangesAsync commits whatever has been tracked. Every
 * repository and load works through the same context, so changes made through several repositories
 * are saved together by one SaveChangesAsync call.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace SAPHub.AppDb;

public interface IAppData
{
    IAppDataRepository<T> For<T>() where T : class;
    Task LoadPropertyAsync<T, TProperty>(T entry, Expression<Func<T, TProperty?>> propertyExpression, CancellationToken cancellationToken = default) where T : class where TProperty : class;
    void LoadProperty<T, TProperty>(T entry, Expression<Func<T, TProperty?>> propertyExpression) where T : class where TProperty : class;
    Task LoadCollectionAsync<T, TProperty>(T entry, Expression<Func<T, IEnumerable<TProperty>?>> propertyExpression, CancellationToken cancellationToken = default) where T : class where TProperty : class;
    void LoadCollection<T, TProperty>(T entry, Expression<Func<T, IEnumerable<TProperty>?>> propertyExpression) where T : class where TProperty : class;
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}

public class AppData : IAppData
{
    private readonly AppDataContext _context;
    
    public AppData(AppDataContext context)
    {
        _context = context;
    }
    
    /// <summary>
    /// Builds a new repository on each call; instances are not cached, but all of them wrap
    /// _context and so share its change tracker.
    /// </summary>
    public IAppDataRepository<T> For<T>() where T : class => new AppDataRepository<T>(_context); 


    /// <summary>
    /// Reference loading is for single-valued navigations such as Employee or OrgUnit; the related
    /// row is read from the database and assigned to that navigation of entry.
    /// </summary>
    public Task LoadPropertyAsync<T, TProperty>(T entry, Expression<Func<T, TProperty?>> propertyExpression,
        CancellationToken cancellationToken = default) where T : class where TProperty : class
        => _context.Entry(entry).Reference(propertyExpression).LoadAsync(cancellationToken);
    public void LoadProperty<T, TProperty>(T entry, Expression<Func<T, TProperty?>> propertyExpression)
        where T : class where TProperty : class
        => _context.Entry(entry).Reference(propertyExpression).Load();
    
    /// <summary>
    /// Collection loading brings in every related row, unlike the filtered Includes in the
    /// specifications, which keep only rows valid at one timestamp.
    /// </summary>
    public Task LoadCollectionAsync<T,TProperty>(T entry, Expression<Func<T, IEnumerable<TProperty>?>> propertyExpression, CancellationToken cancellationToken = default) where T : class where TProperty : class
        => (_context.Entry(entry).Collection(propertyExpression))
            .LoadAsync(cancellationToken);

    public void LoadCollection<T,TProperty>(T entry, Expression<Func<T, IEnumerable<TProperty>?>> propertyExpression) where T : class where TProperty : class
        => (_context.Entry(entry).Collection(propertyExpression))
            .Load();
    
    /// <summary>
    /// Returns the number of rows EF Core wrote.
    /// </summary>
    public Task<int> SaveChangesAsync(CancellationToken cancellationToken = default) 
        => _context.SaveChangesAsync(cancellationToken);
}
