using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;

namespace Welredex.Application.Services;

public class ExpenseService
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly DrawerService _drawerService;

    public ExpenseService(IUnitOfWork unitOfWork, DrawerService drawerService)
    {
        _unitOfWork = unitOfWork;
        _drawerService = drawerService;
    }

    public async Task CreateExpenseAsync(Expense expense, bool deductFromDrawer)
    {
        await _unitOfWork.Repository<Expense>().AddAsync(expense);

        var session = deductFromDrawer && expense.UserId.HasValue
            ? await _drawerService.GetActiveSessionAsync(expense.UserId.Value)
            : null;
        if (session != null)
            await _drawerService.RecordTransactionAsync(session.Id, expense.Amount, DrawerTransactionType.ExpensePayment, expense.Description);

        await _unitOfWork.SaveChangesAsync();
    }
}
