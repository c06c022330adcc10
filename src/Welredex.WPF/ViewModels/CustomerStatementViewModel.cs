/*
 * Builds a customer's account statement from two sources: non-voided sales with their payments,
 * and separate settlement payments. Each sale adds a debit row for its final amount and, when cash
 * was taken at the sale, a credit row; each settlement adds a credit row. The rows are sorted by
 * date, given a running balance, and shown newest first, with the last running balance exposed as
 * CurrentBalance. Loading starts in the constructor and is not awaited.
 */
using System.Collections.ObjectModel;
using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;

namespace Welredex.WPF.ViewModels;

public class CustomerStatementViewModel : ViewModelBase
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly Guid _customerId;
    private string _customerName = string.Empty;
    private decimal _currentBalance;
    private ObservableCollection<StatementEntry> _entries = new();

    public string CustomerName { get => _customerName; set => SetProperty(ref _customerName, value); }
    public decimal CurrentBalance { get => _currentBalance; set => SetProperty(ref _currentBalance, value); }
    public ObservableCollection<StatementEntry> Entries { get => _entries; set => SetProperty(ref _entries, value); }

    public CustomerStatementViewModel(IUnitOfWork unitOfWork, Guid customerId, string customerName)
    {
        _unitOfWork = unitOfWork;
        _customerId = customerId;
        CustomerName = customerName;
        // Errors during this unawaited load are caught and shown as a message inside
        // LoadStatementAsync.
        _ = LoadStatementAsync();
    }

    private async Task LoadStatementAsync()
    {
        try
        {
            // جلب جميع الفواتير مع التفاصيل
            var allSales = await _unitOfWork.Repository<Sale>().GetWithIncludesAsync("Payments");
            // All sales are fetched with Payments included, then filtered in memory to this
            // customer, skipping voided invoices.
            var customerSales = allSales
                .Where(s => s.CustomerId == _customerId && !s.IsVoided)
                .OrderBy(s => s.SaleDate)
                .ToList();

            // جلب دفعات التسوية اليدوية
            var customerPayments = (await _unitOfWork.Repository<CustomerPayment>().FindAsync(p => p.CustomerId == _customerId))
                .OrderBy(p => p.PaymentDate)
                .ToList();

            var entries = new List<StatementEntry>();

            // ============================================
            // إضافة الفواتير (مدين - تزيد رصيد العميل)
            // ============================================
            foreach (var sale in customerSales)
            {
                // الفاتورة نفسها (مدين بالكامل)
                entries.Add(new StatementEntry
                {
                    Date = sale.SaleDate.ToLocalTime(),
                    Description = $"فاتورة مبيعات #{sale.InvoiceNumber}",
                    Debit = sale.FinalAmount,
                    Credit = 0,
                    Reference = sale.InvoiceNumber
                });

                // الدفعات النقدية داخل الفاتورة (نقل الدين إلى دائن)
                decimal cashPaid = sale.Payments?
                    .Where(p => p.Method != PaymentMethod.OnCredit) // كل شيء ما عدا الآجل
                    .Sum(p => p.Amount) ?? 0;

                // An invoice sold fully on credit gets no credit row, so its whole amount stays
                // owed.
                if (cashPaid > 0)
                {
                    entries.Add(new StatementEntry
                    {
                        Date = sale.SaleDate.ToLocalTime(),
                        Description = $"دفعة نقدية (عند البيع) - فاتورة #{sale.InvoiceNumber}",
                        Debit = 0,
                        Credit = cashPaid,
                        Reference = sale.InvoiceNumber
                    });
                }
            }

            // ============================================
            // إضافة دفعات التسوية اليدوية
            // ============================================
            foreach (var payment in customerPayments)
            {
                entries.Add(new StatementEntry
                {
                    Date = payment.PaymentDate.ToLocalTime(),
                    Description = string.IsNullOrWhiteSpace(payment.Notes) ? "دفعة تسوية دين" : payment.Notes,
                    Debit = 0,
                    Credit = payment.Amount,
                    Reference = payment.ReferenceNumber ?? "-"
                });
            }

            // ============================================
            // ترتيب الكشف زمنياً وحساب الرصيد التراكمي
            // ============================================
            var sortedEntries = entries.OrderBy(e => e.Date).ToList();
            // OrderBy is stable, so a sale's debit row, added before its cash credit with the same
            // date, stays ahead of it. Example: a sale of 1000 with 400 paid in cash, then a
            // settlement of 200, gives balances 1000, 600 and 400.
            decimal runningBalance = 0;

            foreach (var entry in sortedEntries)
            {
                runningBalance += (entry.Debit - entry.Credit);
                entry.Balance = runningBalance;
            }

            this.CurrentBalance = runningBalance;
            // Rows are displayed newest first, but each Balance keeps the value from the
            // oldest-first pass, so the top row shows the current balance.
            this.Entries = new ObservableCollection<StatementEntry>(sortedEntries.OrderByDescending(e => e.Date));
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"خطأ في تحميل كشف الحساب: {ex.Message}", "خطأ");
        }
    }
}

/// <summary>
/// One statement row; Debit raises the customer's balance, Credit lowers it, and Balance is filled
/// in only after all rows are sorted.
/// </summary>
public class StatementEntry
{
    public DateTime Date { get; set; }
    public string Description { get; set; } = string.Empty;
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public decimal Balance { get; set; }
    public string Reference { get; set; } = string.Empty;
}
