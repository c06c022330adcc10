using Welredex.Domain.Interfaces;

namespace Welredex.Application.Services;

internal static class UnitOfWorkExtensions
{
    /// <summary>Runs the work in a transaction: committed when it ends, rolled back when it throws.</summary>
    public static async Task InTransactionAsync(this IUnitOfWork unitOfWork, Func<Task> work)
    {
        await unitOfWork.BeginTransactionAsync();
        try
        {
            await work();
            await unitOfWork.CommitTransactionAsync();
        }
        catch
        {
            await unitOfWork.RollbackTransactionAsync();
            throw;
        }
    }
}
