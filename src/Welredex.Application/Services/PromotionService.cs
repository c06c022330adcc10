/*
 * Prices products and applies promotions to sales through repositories obtained from IUnitOfWork.
 * A price from a chosen price list overrides the product's own price. ApplyPromotionsAsync loads
 * every promotion with its Products, keeps those that are active and in date, and adds each one's
 * discount to matching sale items' Discount in memory without saving, so several promotions on one
 * item add up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;

namespace Welredex.Application.Services;

public class PromotionService
{
    private readonly IUnitOfWork _unitOfWork;

    public PromotionService(IUnitOfWork unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    /// <summary>
    /// Falls back to the product's Price when no list is given or the list has no entry, and
    /// returns 0 for an unknown product.
    /// </summary>
    public async Task<decimal> GetProductPriceAsync(Guid productId, Guid? priceListId = null)
    {
        if (priceListId.HasValue)
        {
            var specificPrice = (await _unitOfWork.Repository<ProductPrice>()
                .FindAsync(p => p.PriceListId == priceListId.Value && p.ProductId == productId)).FirstOrDefault();
            
            if (specificPrice != null) return specificPrice.Price;
        }

        var product = await _unitOfWork.Repository<Product>().GetByIdAsync(productId);
        return product?.Price ?? 0;
    }

    public async Task<IEnumerable<PriceList>> GetPriceListsAsync()
    {
        return await _unitOfWork.Repository<PriceList>().GetAllAsync();
    }

    public async Task CreatePriceListAsync(string name, bool isDefault)
    {
        var list = new PriceList { Name = name, IsDefault = isDefault };
        await _unitOfWork.Repository<PriceList>().AddAsync(list);
        // Saves immediately, unlike ApplyPromotionsAsync, which leaves saving to its caller.
        await _unitOfWork.SaveChangesAsync();
    }

    public async Task ApplyPromotionsAsync(Sale sale)
    {
        var promotions = await _unitOfWork.Repository<Promotion>().GetWithIncludesAsync(new[] { "Products" });
        var now = DateTime.UtcNow;
        // Start and end dates are inclusive and compared against UTC now.
        var activePromos = promotions
            .Where(p => p.IsActive && p.StartDate <= now && p.EndDate >= now)
            .ToList();

        foreach (var promo in activePromos)
        {
            switch (promo.Type)
            {
                case PromotionType.Percentage:
                    ApplyPercentageDiscount(sale, promo);
                    break;
                case PromotionType.BuyXGetY:
                    ApplyBuyXGetY(sale, promo);
                    break;
            }
        }
    }

    /// <summary>
    /// With RequiredQuantity 3, FreeQuantity 1 and quantity 7, 7/3 truncates to 2, so the discount
    /// is 2 × UnitPrice. Items below the required quantity get no discount.
    /// </summary>
    private void ApplyBuyXGetY(Sale sale, Promotion promo)
    {
        var promoProductIds = promo.Products.Select(p => p.ProductId).ToList();
        var itemsInPromo = sale.Items.Where(i => promoProductIds.Contains(i.ProductId)).ToList();

        foreach (var item in itemsInPromo)
        {
            if (item.Quantity >= promo.RequiredQuantity)
            {
                decimal freeItemsCount = ((int)(item.Quantity / promo.RequiredQuantity)) * promo.FreeQuantity;
                decimal discountAmount = item.UnitPrice * freeItemsCount;
                item.Discount += discountAmount;
            }
        }
    }

    private void ApplyPercentageDiscount(Sale sale, Promotion promo)
    {
        var promoProductIds = promo.Products.Select(p => p.ProductId).ToList();
        var itemsInPromo = sale.Items.Where(i => promoProductIds.Contains(i.ProductId)).ToList();

        foreach (var item in itemsInPromo)
        {
            // Value is a percentage: 10 on 4 units at 25 adds 4 × 25 × 0.10 = 10 to Discount.
            var discountAmount = item.Quantity * item.UnitPrice * (promo.Value / 100m);
            item.Discount += discountAmount;
        }
    }
}
