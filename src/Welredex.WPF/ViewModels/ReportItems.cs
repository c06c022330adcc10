/*
 * Row types for reports, made only of public settable properties. This lets
 * PrintService.PrintReportAsync, which reads public properties by name through reflection, print
 * them when their property names are given as fields.
 */
namespace Welredex.WPF.ViewModels;

public class BestSellerItem
{
    public string ProductName { get; set; } = string.Empty;
    public string Barcode { get; set; } = string.Empty;
    public decimal QuantitySold { get; set; }
    public decimal QuantityReturned { get; set; }
    public decimal TotalRevenue { get; set; }
    public decimal TotalProfit { get; set; }
}

public class CustomerBalanceItem
{
    public string CustomerName { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public decimal TotalPurchases { get; set; }
    public decimal TotalPaid { get; set; }
    public decimal Balance { get; set; }
    /// <summary>
    /// Nullable so that a customer with no purchases has no date; PrintService prints a set value
    /// as a date without seconds and a null as an empty cell.
    /// </summary>
    public DateTime? LastPurchase { get; set; }
}

public class SupplierBalanceItem
{
    public string SupplierName { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public decimal TotalPurchases { get; set; }
    public decimal TotalPaid { get; set; }
    public decimal Balance { get; set; }
    public DateTime? LastPurchase { get; set; }
}

public class ProfitReportItem
{
    public DateTime Date { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public decimal Revenue { get; set; }
    public decimal Tax { get; set; }
    public decimal Cost { get; set; }
    public decimal Profit { get; set; }
    public decimal Margin { get; set; }
}

public class TrialBalanceItem
{
    public string Code { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public decimal Balance { get; set; }
    public bool IsGroup { get; set; }
}
