using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;

namespace Welredex.Application.Services;

public class SalesAiService
{
    private const int HistoryDays = 90;
    private readonly IUnitOfWork _unitOfWork;

    public SalesAiService(IUnitOfWork unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    /// <summary>Next month's sales: the daily average of the last 90 days times 30.</summary>
    public async Task<decimal> PredictNextMonthSalesAsync()
    {
        var from = DateTime.UtcNow.AddDays(-HistoryDays);
        var sales = await _unitOfWork.Repository<Sale>().FindAsync(s => !s.IsVoided && s.SaleDate >= from);
        return Math.Round(sales.Sum(s => s.FinalAmount) / HistoryDays * 30, 2);
    }
}
