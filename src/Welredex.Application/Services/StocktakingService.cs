/*
 * Records a stock count and later turns its differences into inventory adjustments.
 * StartAuditAsync snapshots every product into a draft audit, and the counted quantities are
 * expected to be edited before commit. CommitAuditAsync then reads the audit back with its items
 * and sends each nonzero difference to InventoryService.ReduceStockAsync inside one transaction.
 * It finally marks the audit completed, and only a draft audit can be committed.
 */
using Welredex.Domain.Entities;
using Welredex.Domain.Enums;
using Welredex.Domain.Interfaces;

namespace Welredex.Application.Services;

public class StocktakingService
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly InventoryService _inventoryService;

    public StocktakingService(IUnitOfWork unitOfWork, InventoryService inventoryService)
    {
        _unitOfWork = unitOfWork;
        _inventoryService = inventoryService;
    }

    // Start a new Audit
    public async Task<InventoryAudit> StartAuditAsync(string notes)
    {
        // Create Audit Record
        var products = await _unitOfWork.Repository<Product>().GetAllAsync();
        
        // New audits start as Draft, the only status CommitAuditAsync accepts.
        var audit = new InventoryAudit
        {
            AuditDate = DateTime.UtcNow,
            Notes = notes,
            Status = InventoryAuditStatus.Draft
        };

        foreach (var product in products)
        {
            // The physical quantity starts equal to the snapshot, so a product the counter never
            // edits keeps its recorded stock.
            audit.Items.Add(new InventoryAuditItem
            {
                ProductId = product.Id,
                SystemQuantity = product.StockQuantity,
                PhysicalQuantity = product.StockQuantity // Default to same
            });
        }

        await _unitOfWork.Repository<InventoryAudit>().AddAsync(audit);
        await _unitOfWork.SaveChangesAsync();
        return audit;
    }

    // Commit Audit (Apply Adjustments)
    public async Task CommitAuditAsync(Guid auditId, Guid userId)
    {
        // Fetch Audit
        var audit = (await _unitOfWork.Repository<InventoryAudit>().GetWithIncludesAsync(new[] { "Items" }))
                        .FirstOrDefault(a => a.Id == auditId);

        // A completed audit is rejected here, so the same adjustments cannot be applied twice.
        if (audit == null || audit.Status != InventoryAuditStatus.Draft)
            throw new Exception("Audit not found or already processed");

        // If an adjustment or the final save fails, the rollback undoes every adjustment and the
        // status change, then the exception is rethrown.
        await _unitOfWork.BeginTransactionAsync();
        try
        {
            foreach (var item in audit.Items)
            {
                // The difference is negated before being passed as the quantity; for example, a
                // Difference of 3 is sent as -3, and each adjustment's note carries the audit id.
                if (item.Difference != 0)
                {
                   // Only adjust if there is a difference
                   await _inventoryService.ReduceStockAsync(item.ProductId, -item.Difference, InventoryTransactionType.Adjustment, userId, $"جرد آلي #{audit.Id}");
                }
            }

            // Mark as Completed
            audit.Status = InventoryAuditStatus.Completed;
            // The status changes only after every adjustment has succeeded.
            _unitOfWork.Repository<InventoryAudit>().Update(audit);
            await _unitOfWork.SaveChangesAsync();
            await _unitOfWork.CommitTransactionAsync();
        }
        catch
        {
            await _unitOfWork.RollbackTransactionAsync();
            throw;
        }
    }
}
