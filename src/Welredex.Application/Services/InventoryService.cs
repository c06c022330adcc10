/*
 * Records stock movements against products and writes an inventory transaction for each one.
 * Packing products have a BaseProductId, and their movements are converted into pieces of the base
 * product. Additions and reductions both run under one static lock, save through the unit of work,
 * and then push the updated stock of the affected product to the integration service. A reduction
 * of a manufactured product recurses into its components, and all resulting changes are saved
 * together in one SaveChangesAsync call.
 */
using Welredex.Domain.Entities;
using Welredex.Domain.Enums;
using Welredex.Domain.Interfaces;

namespace Welredex.Application.Services;

public class InventoryService
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly SettingsService _settingsService;
    private readonly Welredex.Application.Interfaces.IIntegrationService _integrationService;

    public InventoryService(IUnitOfWork unitOfWork, SettingsService settingsService, Welredex.Application.Interfaces.IIntegrationService integrationService)
    {
        _unitOfWork = unitOfWork;
        _settingsService = settingsService;
        _integrationService = integrationService;
    }

    /// <summary>
    /// Static, so every instance shares it and stock changes within the process run one at a time.
    /// SemaphoreSlim is not reentrant, which is why the recursion uses the private method that does
    /// not take the lock.
    /// </summary>
    private static readonly System.Threading.SemaphoreSlim _inventoryLock = new(1, 1);

    public async Task AddStockAsync(Guid productId, decimal quantity, Domain.Entities.InventoryTransactionType type, Guid userId, Guid? supplierId = null, string? reference = null)
    {
        await _inventoryLock.WaitAsync();
        try
        {
            var product = await _unitOfWork.Repository<Product>().GetByIdAsync(productId);
            if (product == null) throw new Exception("المنتج غير موجود");

            var targetProductId = product.Id;
            var adjustmentQuantity = quantity;

            // A packing product changes its base product's stock in pieces. For example, adding 2
            // units with PiecesPerUnit 12 adds 24 to the base product and records 24 under the
            // base id.
            if (product.BaseProductId.HasValue)
            {
                targetProductId = product.BaseProductId.Value;
                adjustmentQuantity = quantity * product.PiecesPerUnit;

                // Update the base product's stock instead of the packing one
                var baseProduct = await _unitOfWork.Repository<Product>().GetByIdAsync(targetProductId);
                // If the base product is missing, no stock changes, but the transaction under the
                // base id is still added.
                if (baseProduct != null)
                {
                    baseProduct.StockQuantity += adjustmentQuantity;
                }
            }
            else
            {
                product.StockQuantity += quantity;
            }

            var transaction = new InventoryTransaction
            {
                ProductId = targetProductId,
                Quantity = adjustmentQuantity, // Positive for stock in
                Type = type,
                SupplierId = supplierId,
                Reference = reference,
                UserId = userId,
                CreatedAt = DateTime.UtcNow
            };

            await _unitOfWork.Repository<InventoryTransaction>().AddAsync(transaction);
            await _unitOfWork.SaveChangesAsync();

            // Integrations trigger
            var updatedProduct = await _unitOfWork.Repository<Product>().GetByIdAsync(targetProductId);
            if (updatedProduct != null) await _integrationService.UpdateStockAsync(updatedProduct);
        }
        finally
        {
            _inventoryLock.Release();
        }
    }

    public async Task ReduceStockAsync(Guid productId, decimal quantity, Domain.Entities.InventoryTransactionType type, Guid userId, string? reference = null)
    {
        await _inventoryLock.WaitAsync();
        try
        {
            // Nested component reductions only stage changes, so this single save commits them all
            // together.
            await InternalReduceStockAsync(productId, quantity, type, userId, reference);
            await _unitOfWork.SaveChangesAsync();

            var product = await _unitOfWork.Repository<Product>().GetByIdAsync(productId);
            if (product != null)
            {
                var targetProduct = product.BaseProductId.HasValue 
                    ? await _unitOfWork.Repository<Product>().GetByIdAsync(product.BaseProductId.Value) 
                    : product;
                // Only the requested product, or its base, is pushed to the integration;
                // components reduced through recursion are not.
                if (targetProduct != null) await _integrationService.UpdateStockAsync(targetProduct);
            }
        }
        finally
        {
            _inventoryLock.Release();
        }
    }

    private async Task InternalReduceStockAsync(Guid productId, decimal quantity, Domain.Entities.InventoryTransactionType type, Guid userId, string? reference = null)
    {
        var product = await _unitOfWork.Repository<Product>().GetByIdAsync(productId);
        if (product == null) throw new Exception("المنتج غير موجود");

        var targetProductId = product.Id;
        var adjustmentQuantity = quantity;
        var stockTarget = product;

        if (product.BaseProductId.HasValue)
        {
            targetProductId = product.BaseProductId.Value;
            adjustmentQuantity = quantity * product.PiecesPerUnit;
            // Falls back to the packing product itself when the base product cannot be loaded.
            stockTarget = await _unitOfWork.Repository<Product>().GetByIdAsync(targetProductId) ?? product;
        }

        // bool.Parse throws if the stored setting is not a true/false value.
        var allowNegativeSale = bool.Parse(await _settingsService.GetSettingAsync("AllowNegativeSale", "false"));
        // The check is skipped for manufactured products, for zero or negative quantities, or when
        // negative sales are allowed.
        if (product.Type != ProductType.Manufactured && adjustmentQuantity > 0 && !allowNegativeSale && stockTarget.StockQuantity < adjustmentQuantity)
        {
            throw new Exception("الكمية المتوفرة غير كافية");
        }

        if (product.Type == ProductType.Manufactured)
        {
            var components = await _unitOfWork.Repository<Welredex.Domain.Entities.ProductComponent>()
                .FindAsync(c => c.MainProductId == product.Id);
            
            foreach (var component in components)
            {
                // Uses the requested quantity, not the pieces-adjusted one. For example, selling 3
                // of a product whose component Quantity is 2 reduces that component by 6.
                // Manufactured components recurse further.
                await InternalReduceStockAsync(component.ComponentProductId, component.Quantity * quantity, type, userId, $"تصنيع: {product.NameAr}");
            }
        }
        else
        {
            // A manufactured product's own stock is never decremented, though a transaction is
            // still recorded for it.
            stockTarget.StockQuantity -= adjustmentQuantity;
        }

        var transaction = new InventoryTransaction
        {
            ProductId = targetProductId,
            Quantity = -adjustmentQuantity,
            Type = type,
            Reference = reference,
            UserId = userId,
            CreatedAt = DateTime.UtcNow
        };

        await _unitOfWork.Repository<InventoryTransaction>().AddAsync(transaction);
    }

    public async Task<IEnumerable<InventoryTransaction>> GetProductHistoryAsync(Guid productId)
    {
        // Movements of packing products are stored under the base product id, so they appear in
        // the base product's history.
        return await _unitOfWork.Repository<InventoryTransaction>().FindAsync(t => t.ProductId == productId);
    }
}
