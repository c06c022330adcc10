/*
 * Data access for one entity type: lookup by id, lists with an optional filter and navigation
 * paths to load, and add, update and remove. Filters are expressions so they can become part of
 * the database query.
 */
using System.Linq.Expressions;

namespace Welredex.Domain.Interfaces;

public interface IRepository<T> where T : class
{
    Task<T?> GetByIdAsync(Guid id);
    Task<IEnumerable<T>> GetAllAsync();
    Task<IEnumerable<T>> FindAsync(Expression<Func<T, bool>> predicate);
    Task<IEnumerable<T>> GetWithIncludesAsync(params string[] includes);
    Task<IEnumerable<T>> FindWithIncludesAsync(Expression<Func<T, bool>> predicate, params string[] includes);
    Task AddAsync(T entity);
    void Update(T entity);
    void Remove(T entity);
}
