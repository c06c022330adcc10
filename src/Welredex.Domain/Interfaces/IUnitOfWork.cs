namespace Welredex.Domain.Interfaces;

public interface IUnitOfWork
{
    IRepository<T> Repository<T>() where T : class;
    Task<int> SaveChangesAsync();
    Task BeginTransactionAsync();
    Task CommitTransactionAsync();
    Task RollbackTransactionAsync();
    /// <summary>Brings what was changed and not saved back to what the database holds.</summary>
    Task DiscardChangesAsync();
}
