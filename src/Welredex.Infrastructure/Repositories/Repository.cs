/*
 * Generic repository over one DbSet that passes every read and tracking change through the
 * context's gate. Reads build a query from optional include paths and a filter and run it to a
 * list. Add, Update and Remove only change tracking and leave saving to the unit of work.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Welredex.Domain.Interfaces;
using Welredex.Infrastructure.Persistence;

namespace Welredex.Infrastructure.Repositories;

public class Repository<T> : IRepository<T> where T : class
{
    private readonly WelredexDbContext _context;
    private readonly DbSet<T> _set;

    public Repository(WelredexDbContext context)
    {
        _context = context;
        _set = context.Set<T>();
    }

    /// <summary>
    /// Returns an already tracked instance without a query when the context holds one.
    /// </summary>
    public Task<T?> GetByIdAsync(Guid id) => _context.RunAsync(() => _set.FindAsync(id).AsTask());

    public Task<IEnumerable<T>> GetAllAsync() => ListAsync(_set);

    public Task<IEnumerable<T>> FindAsync(Expression<Func<T, bool>> predicate) => ListAsync(_set.Where(predicate));

    public Task<IEnumerable<T>> GetWithIncludesAsync(params string[] includes) => ListAsync(Include(includes));

    public Task<IEnumerable<T>> FindWithIncludesAsync(Expression<Func<T, bool>> predicate, params string[] includes) =>
        ListAsync(Include(includes).Where(predicate));

    public Task AddAsync(T entity) => _context.RunAsync(() => Task.FromResult(_set.Add(entity)));

    public void Update(T entity) => _context.Run(() => _set.Update(entity));

    public void Remove(T entity) => _context.Run(() => _set.Remove(entity));

    /// <summary>
    /// Applies each path in turn. An empty array gives the bare set, and a bad path fails when the
    /// list runs.
    /// </summary>
    private IQueryable<T> Include(string[] includes) =>
        includes.Aggregate((IQueryable<T>)_set, (query, path) => query.Include(path));

    /// <summary>
    /// The list is read fully inside the gate, so no query is still running when the slot is freed.
    /// </summary>
    private Task<IEnumerable<T>> ListAsync(IQueryable<T> query) =>
        _context.RunAsync(async () => (IEnumerable<T>)await query.ToListAsync().ConfigureAwait(false));
}
