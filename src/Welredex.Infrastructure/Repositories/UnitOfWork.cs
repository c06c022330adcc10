/*
 * Saves and handles transactions over the shared context, and can put tracked entities back to
 * their database state. Repositories are made once per entity type and cached. Inside a
 * transaction, each successful save remembers what it wrote, so a rollback reloads those entities
 * as well as anything still pending.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Welredex.Domain.Interfaces;
using Welredex.Infrastructure.Persistence;

namespace Welredex.Infrastructure.Repositories;

public class UnitOfWork : IUnitOfWork, IDisposable
{
    private readonly WelredexDbContext _context;
    /// <summary>
    /// Repository&lt;T&gt; doesn't pass through the gate, so this cache has its own lock.
    /// </summary>
    private readonly Dictionary<Type, object> _repositories = new();
    /// <summary>
    /// Compared by reference, so entities with their own Equals are still told apart.
    /// </summary>
    private readonly HashSet<object> _savedInTransaction = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// At most one transaction is open. A second BeginTransactionAsync reuses it, and the first
    /// commit or rollback ends it for all callers.
    /// </summary>
    private IDbContextTransaction? _transaction;

    public UnitOfWork(WelredexDbContext context)
    {
        _context = context;
    }

    public IRepository<T> Repository<T>() where T : class
    {
        lock (_repositories)
        {
            if (!_repositories.TryGetValue(typeof(T), out var repository))
                _repositories[typeof(T)] = repository = new Repository<T>(_context);
            return (IRepository<T>)repository;
        }
    }

    public Task<int> SaveChangesAsync() => _context.RunAsync(async () =>
    {
        // Inside a transaction, what is saved is remembered so that a rollback can read it again.
        var pending = _transaction == null ? null : _context.ChangeTracker.Entries()
            .Where(e => e.State != EntityState.Unchanged).Select(e => e.Entity).ToList();
        try
        {
            // A successful save sets entries to Unchanged, which is why the pending list is taken
            // first.
            var count = await _context.SaveChangesAsync().ConfigureAwait(false);
            // A failed save inside a transaction reloads nothing here. Its changes stay pending
            // until the caller's rollback reloads them.
            if (pending != null) _savedInTransaction.UnionWith(pending);
            return count;
        }
        catch
        {
            // A failed save must not stay pending for the next screen's save.
            if (_transaction == null) await ReloadChangedAsync().ConfigureAwait(false);
            throw;
        }
    });

    public Task BeginTransactionAsync() => _context.RunAsync(async () =>
        _transaction ??= await _context.Database.BeginTransactionAsync().ConfigureAwait(false));

    public Task CommitTransactionAsync() => _context.RunAsync(async () =>
    {
        if (_transaction != null)
        {
            await _transaction.CommitAsync().ConfigureAwait(false);
            await _transaction.DisposeAsync().ConfigureAwait(false);
            _transaction = null;
        }
        // Committed rows match the database, so they no longer need reloading. With no transaction
        // open, commit only clears this set.
        _savedInTransaction.Clear();
        return true;
    });

    public Task RollbackTransactionAsync() => _context.RunAsync(async () =>
    {
        if (_transaction != null)
        {
            await _transaction.RollbackAsync().ConfigureAwait(false);
            await _transaction.DisposeAsync().ConfigureAwait(false);
            _transaction = null;
        }
        // The transaction is already undone, so the reloads read the rows as they were before it.
        // Without a transaction, this only discards pending changes.
        await ReloadChangedAsync().ConfigureAwait(false);
        return true;
    });

    public Task DiscardChangesAsync() => _context.RunAsync(async () =>
    {
        await ReloadChangedAsync().ConfigureAwait(false);
        return true;
    });

    // Brings what the context tracks back to what the database holds: new entities are let go,
    // changed or removed ones and those saved in a rolled-back transaction are read again.
    private async Task ReloadChangedAsync()
    {
        // Listed first because reloading and detaching change the tracker being read.
        var entries = _context.ChangeTracker.Entries()
            .Where(e => e.State != EntityState.Unchanged || _savedInTransaction.Contains(e.Entity)).ToList();
        _savedInTransaction.Clear();
        foreach (var entry in entries)
        {
            // An Added entity has no row to read, so it is dropped. Reload restores a modified or
            // deleted entity and sets it Unchanged, and it detaches one whose row is gone.
            if (entry.State == EntityState.Added) entry.State = EntityState.Detached;
            else await entry.ReloadAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Disposing an uncommitted relational transaction rolls it back.
    /// </summary>
    public void Dispose() => _transaction?.Dispose();
}
