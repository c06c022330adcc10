using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;

namespace Welredex.Application.Services;

public class DrawerService
{
    private readonly IUnitOfWork _unitOfWork;

    public DrawerService(IUnitOfWork unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    public async Task<CashDrawerSession?> GetActiveSessionAsync(Guid userId) =>
        (await _unitOfWork.Repository<CashDrawerSession>().FindAsync(s => s.UserId == userId && s.EndTime == null)).FirstOrDefault();

    public async Task<CashDrawerSession> OpenSessionAsync(Guid userId, decimal openingBalance)
    {
        if (await GetActiveSessionAsync(userId) != null)
            throw new Exception("توجد وردية مفتوحة بالفعل لهذا المستخدم");

        var session = new CashDrawerSession { UserId = userId, StartTime = DateTime.UtcNow, OpeningBalance = openingBalance };
        await _unitOfWork.Repository<CashDrawerSession>().AddAsync(session);
        await RecordTransactionAsync(session.Id, openingBalance, DrawerTransactionType.Opening, "رصيد افتتاحي");
        return session;
    }

    public Task<IEnumerable<DrawerTransaction>> GetTransactionsAsync(Guid sessionId) =>
        _unitOfWork.Repository<DrawerTransaction>().FindAsync(t => t.SessionId == sessionId);

    public async Task RecordTransactionAsync(Guid sessionId, decimal amount, DrawerTransactionType type, string description)
    {
        await _unitOfWork.Repository<DrawerTransaction>().AddAsync(new DrawerTransaction
        {
            SessionId = sessionId,
            Amount = amount,
            Type = type,
            Description = description,
            TransactionTime = DateTime.UtcNow
        });
        await _unitOfWork.SaveChangesAsync();
    }

    public async Task CloseSessionAsync(Guid sessionId, decimal actualCash, string notes)
    {
        var session = await _unitOfWork.Repository<CashDrawerSession>().GetByIdAsync(sessionId);
        if (session == null || session.EndTime != null) throw new Exception("الوردية غير موجودة أو مغلقة بالفعل");

        var expected = session.OpeningBalance;
        foreach (var tx in (await GetTransactionsAsync(sessionId)).Where(t => t.Type != DrawerTransactionType.Opening))
        {
            if (tx.Type == DrawerTransactionType.CashOut || tx.Type == DrawerTransactionType.ExpensePayment) expected -= tx.Amount;
            else expected += tx.Amount;
        }

        session.EndTime = DateTime.UtcNow;
        session.ExpectedCash = expected;
        session.ActualCash = actualCash;
        session.Difference = actualCash - expected;
        session.Notes = notes;
        await _unitOfWork.SaveChangesAsync();
    }
}
