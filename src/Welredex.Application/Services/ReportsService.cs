using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;

namespace Welredex.Application.Services;

public class DebtAgingItem
{
    public string CustomerName { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public decimal Days0To30 { get; set; }
    public decimal Days31To60 { get; set; }
    public decimal Days61To90 { get; set; }
    public decimal Over90Days { get; set; }
    public decimal TotalDebt => Days0To30 + Days31To60 + Days61To90 + Over90Days;
}

public class ReportsService
{
    private readonly IUnitOfWork _unitOfWork;

    public ReportsService(IUnitOfWork unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    public async Task<List<DebtAgingItem>> GetDebtAgingAsync()
    {
        var customers = await _unitOfWork.Repository<Customer>().GetAllAsync();
        var sales = (await _unitOfWork.Repository<Sale>().GetWithIncludesAsync("Payments")).Where(s => !s.IsVoided && s.CustomerId.HasValue).ToList();
        var settlements = (await _unitOfWork.Repository<CustomerPayment>().GetAllAsync()).ToList();
        var now = DateTime.UtcNow;
        var result = new List<DebtAgingItem>();

        foreach (var customer in customers)
        {
            var paid = settlements.Where(p => p.CustomerId == customer.Id).Sum(p => p.Amount);
            var item = new DebtAgingItem { CustomerName = customer.Name, Phone = customer.Phone ?? string.Empty };

            // Settlements pay off the oldest debts first.
            foreach (var sale in sales.Where(s => s.CustomerId == customer.Id).OrderBy(s => s.SaleDate))
            {
                var debt = sale.Payments.Where(p => p.Method == PaymentMethod.OnCredit).Sum(p => p.Amount);
                var settled = Math.Min(debt, paid);
                paid -= settled;
                debt -= settled;
                if (debt <= 0) continue;

                var age = (now - sale.SaleDate).TotalDays;
                if (age <= 30) item.Days0To30 += debt;
                else if (age <= 60) item.Days31To60 += debt;
                else if (age <= 90) item.Days61To90 += debt;
                else item.Over90Days += debt;
            }

            if (item.TotalDebt > 0) result.Add(item);
        }
        return result;
    }
}
