using Welredex.Domain.Entities;
using Welredex.Domain.Enums;
using Welredex.Domain.Interfaces;

namespace Welredex.Application.Services;

public class SaleService
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly InventoryService _inventoryService;
    private readonly DrawerService _drawerService;

    public SaleService(IUnitOfWork unitOfWork, InventoryService inventoryService, DrawerService drawerService)
    {
        _unitOfWork = unitOfWork;
        _inventoryService = inventoryService;
        _drawerService = drawerService;
    }

    public Task ProcessSaleAsync(Sale sale) => _unitOfWork.InTransactionAsync(async () =>
    {
        foreach (var item in sale.Items)
            if (!await IsServiceAsync(item.ProductId))
                await _inventoryService.ReduceStockAsync(item.ProductId, item.Quantity, InventoryTransactionType.Sale, sale.UserId, sale.InvoiceNumber);

        await _unitOfWork.Repository<Sale>().AddAsync(sale);

        await AddCustomerDebtAsync(sale, 1);

        var cash = sale.Payments.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.Amount);
        var session = cash > 0 ? await _drawerService.GetActiveSessionAsync(sale.UserId) : null;
        if (session != null)
            await _drawerService.RecordTransactionAsync(session.Id, cash, DrawerTransactionType.Sale, $"فاتورة مبيعات #{sale.InvoiceNumber}");

        await _unitOfWork.SaveChangesAsync();
    });

    public async Task VoidSaleAsync(Guid saleId, Guid userId, string reason)
    {
        var sale = await GetSaleAsync(saleId);
        if (sale.IsVoided) throw new Exception("هذه الفاتورة ملغاة بالفعل");

        await _unitOfWork.InTransactionAsync(async () =>
        {
            foreach (var item in sale.Items.Where(i => i.Quantity > i.ReturnedQuantity))
                if (!await IsServiceAsync(item.ProductId))
                    await _inventoryService.AddStockAsync(item.ProductId, item.Quantity - item.ReturnedQuantity, InventoryTransactionType.Return, userId, null, $"إلغاء #{sale.InvoiceNumber}: {reason}");

            sale.IsVoided = true;
            await AddCustomerDebtAsync(sale, -1);
            await _unitOfWork.SaveChangesAsync();
        });
    }

    public async Task ReturnSaleAsync(SaleReturn saleReturn)
    {
        var sale = await GetSaleAsync(saleReturn.SaleId);
        if (sale.IsVoided) throw new Exception("لا يمكن إرجاع فاتورة ملغاة");

        await _unitOfWork.InTransactionAsync(async () =>
        {
            foreach (var returned in saleReturn.Items)
            {
                var item = sale.Items.FirstOrDefault(i => i.Id == returned.SaleItemId) ?? throw new Exception("الصنف غير موجود في الفاتورة");
                if (returned.Quantity > item.Quantity - item.ReturnedQuantity)
                    throw new Exception($"الكمية المرتجعة أكبر من المتبقي من {item.Product?.NameAr}");

                item.ReturnedQuantity += returned.Quantity;
                if (!await IsServiceAsync(returned.ProductId))
                    await _inventoryService.AddStockAsync(returned.ProductId, returned.Quantity, InventoryTransactionType.Return, saleReturn.UserId, null, saleReturn.ReturnNumber);
            }

            await _unitOfWork.Repository<SaleReturn>().AddAsync(saleReturn);

            // The refund is kept as a sale with negative quantities and amounts, as the reports read returns.
            await _unitOfWork.Repository<Sale>().AddAsync(new Sale
            {
                InvoiceNumber = saleReturn.ReturnNumber,
                SaleDate = saleReturn.ReturnDate,
                CustomerId = sale.CustomerId,
                UserId = saleReturn.UserId,
                CurrencySymbol = sale.CurrencySymbol,
                TotalAmount = -saleReturn.TotalAmount,
                FinalAmount = -saleReturn.TotalAmount,
                Items = saleReturn.Items.Select(i => new SaleItem
                {
                    ProductId = i.ProductId,
                    Quantity = -i.Quantity,
                    UnitPrice = i.UnitPrice,
                    CostPrice = i.CostPrice,
                    Total = -i.Quantity * i.UnitPrice
                }).ToList(),
                Payments = new List<Payment> { new() { Amount = -saleReturn.TotalAmount, Method = PaymentMethod.Cash } }
            });

            await _unitOfWork.SaveChangesAsync();
        });
    }

    // The debt part of a sale moves the customer's debt: +1 when sold, -1 when voided.
    private async Task AddCustomerDebtAsync(Sale sale, int sign)
    {
        var debt = sale.Payments.Where(p => p.Method == PaymentMethod.OnCredit).Sum(p => p.Amount);
        if (debt <= 0 || !sale.CustomerId.HasValue) return;
        var customer = await _unitOfWork.Repository<Customer>().GetByIdAsync(sale.CustomerId.Value);
        if (customer != null) customer.CurrentDebt += sign * debt;
    }

    // A service has no stock: its sale, void and return move none.
    private async Task<bool> IsServiceAsync(Guid productId) =>
        (await _unitOfWork.Repository<Product>().GetByIdAsync(productId))?.Type == ProductType.Service;

    private async Task<Sale> GetSaleAsync(Guid saleId) =>
        (await _unitOfWork.Repository<Sale>().FindWithIncludesAsync(s => s.Id == saleId, "Items", "Items.Product", "Payments")).FirstOrDefault()
        ?? throw new Exception("الفاتورة غير موجودة");
}
