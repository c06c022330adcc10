using Welredex.Domain.Entities;
using Welredex.Domain.Enums;
using Welredex.Domain.Interfaces;

namespace Welredex.Application.Services;

public class AccountingService
{
    private readonly IUnitOfWork _unitOfWork;

    public AccountingService(IUnitOfWork unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    public async Task PostEntryAsync(DateTime date, string description, string referenceType, Guid referenceId,
        IEnumerable<(string AccountCode, decimal Debit, decimal Credit)> lines)
    {
        var entryLines = lines.ToList();
        if (entryLines.Count == 0 || entryLines.Sum(l => l.Debit) != entryLines.Sum(l => l.Credit))
            throw new Exception("القيد غير متوازن: مجموع المدين لا يساوي مجموع الدائن");

        var accounts = (await _unitOfWork.Repository<Account>().GetAllAsync()).ToList();
        var posted = entryLines.Select(l => (Line: l, Account: accounts.FirstOrDefault(a => a.Code == l.AccountCode && !a.IsGroup)
            ?? throw new Exception($"الحساب {l.AccountCode} غير موجود"))).ToList();

        var entry = new JournalEntry { Date = date, Description = description, ReferenceType = referenceType, ReferenceId = referenceId };
        foreach (var (line, account) in posted)
        {
            entry.Lines.Add(new JournalEntryLine { AccountId = account.Id, Debit = line.Debit, Credit = line.Credit });
            account.Balance += line.Debit - line.Credit;
        }

        await _unitOfWork.Repository<JournalEntry>().AddAsync(entry);
        await _unitOfWork.SaveChangesAsync();
    }

    public async Task ProcessVoucherAsync(Voucher voucher)
    {
        var main = await _unitOfWork.Repository<Account>().GetByIdAsync(voucher.MainAccountId) ?? throw new Exception("الحساب الرئيسي غير موجود");
        var contra = await _unitOfWork.Repository<Account>().GetByIdAsync(voucher.ContraAccountId) ?? throw new Exception("الحساب المقابل غير موجود");

        // A receipt brings money into the main account; a payment takes it out.
        var lines = voucher.Type == VoucherType.Receipt
            ? new[] { (main.Code, voucher.Amount, 0m), (contra.Code, 0m, voucher.Amount) }
            : new[] { (main.Code, 0m, voucher.Amount), (contra.Code, voucher.Amount, 0m) };

        await _unitOfWork.Repository<Voucher>().AddAsync(voucher);
        await PostEntryAsync(voucher.Date, string.IsNullOrWhiteSpace(voucher.Description) ? $"سند #{voucher.VoucherNumber}" : voucher.Description,
            "Voucher", voucher.Id, lines);
    }
}
