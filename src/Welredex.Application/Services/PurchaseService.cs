using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;

namespace Welredex.Application.Services;

public class PurchaseService
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly InventoryService _inventoryService;

    public PurchaseService(IUnitOfWork unitOfWork, InventoryService inventoryService)
    {
        _unitOfWork = unitOfWork;
        _inventoryService = inventoryService;
    }

    public Task ProcessPurchaseAsync(Purchase purchase) => _unitOfWork.InTransactionAsync(async () =>
    {
        await _unitOfWork.Repository<Purchase>().AddAsync(purchase);
        foreach (var item in purchase.Items)
            await _inventoryService.AddStockAsync(item.ProductId, item.Quantity, InventoryTransactionType.Purchase, purchase.UserId, purchase.SupplierId, purchase.ReferenceNumber);

        var unpaid = purchase.TotalAmount - purchase.PaidAmount;
        if (unpaid > 0)
        {
            var supplier = await _unitOfWork.Repository<Supplier>().GetByIdAsync(purchase.SupplierId)
                ?? throw new Exception("المورد غير موجود");
            supplier.Balance += unpaid;
        }

        await _unitOfWork.SaveChangesAsync();
    });
}
