using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;

namespace Welredex.Application.Services;

public class ChequeService
{
    private readonly IUnitOfWork _unitOfWork;

    public ChequeService(IUnitOfWork unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    public async Task RegisterChequeAsync(Cheque cheque)
    {
        cheque.IsCollected = false;
        cheque.CollectedDate = null;
        await _unitOfWork.Repository<Cheque>().AddAsync(cheque);
        await _unitOfWork.SaveChangesAsync();
    }

    public async Task CollectChequeAsync(Guid chequeId)
    {
        var cheque = await _unitOfWork.Repository<Cheque>().GetByIdAsync(chequeId) ?? throw new Exception("الشيك غير موجود");
        if (cheque.IsCollected) throw new Exception("تم تحصيل هذا الشيك مسبقاً");

        cheque.IsCollected = true;
        cheque.CollectedDate = DateTime.UtcNow;
        await _unitOfWork.SaveChangesAsync();
    }
}
