/*
 * Holds one row of an inventory listing: plain settable product, price and stock fields, plus a
 * computed FormattedStock text that shows the quantity either in its own unit or, for carton-based
 * products, as whole cartons and leftover pieces.
 */
using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;

namespace Welredex.WPF.ViewModels;

public class InventoryItem
{
    public string ProductName { get; set; } = string.Empty;
    public string Barcode { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public decimal StockQuantity { get; set; }
    public string UnitOfMeasure { get; set; } = string.Empty;
    public decimal PiecesPerUnit { get; set; } = 1;
    public string FormattedStock
    {
        get
        {
            // The split applies only to the carton unit with more than one piece per carton; e.g.
            // StockQuantity 25 with PiecesPerUnit 12 gives 2 cartons and 1.00 pieces, while 6
            // gives 0 cartons and shows only the pieces.
            if (UnitOfMeasure == "كرتونة" && PiecesPerUnit > 1)
            {
                int cartons = (int)(StockQuantity / PiecesPerUnit);
                decimal pieces = StockQuantity % PiecesPerUnit;
                if (cartons > 0 && pieces > 0) return $"{cartons} كرتونة و {pieces:N2} حبة";
                if (cartons > 0) return $"{cartons} كرتونة";
                return $"{pieces:N2} حبة";
            }
            return $"{StockQuantity:N2} {UnitOfMeasure}";
        }
    }
    public decimal CostPrice { get; set; }
    public decimal SalePrice { get; set; }
    public decimal TotalValue { get; set; }
    public decimal MinimumStock { get; set; }
    public bool IsLowStock { get; set; }
}
