/*
 * Builds the text of a sale receipt in Arabic from the sale's invoice number, date, item lines and
 * final amount, with control sequences for alignment and paper cut around it.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;

namespace Welredex.Infrastructure.Hardware
{
    public class ThermalPrinterService : IPrintService
    {
        public async Task PrintReceiptAsync(Sale sale)
        {
            // Simple ESC/POS-like string
            var sb = new StringBuilder();
            sb.AppendLine("\u001B@"); // Initialize
            sb.AppendLine("\u001Ba\u0001"); // Center
            sb.AppendLine("ميراكوليا POS");
            sb.AppendLine("فاتورة مبيعات");
            sb.AppendLine("---------------------------");
            sb.AppendLine($"رقم الفاتورة: {sale.InvoiceNumber}");
            // The date is formatted as year-month-day, followed by hour and minute on a 24-hour
            // clock.
            sb.AppendLine($"التاريخ: {sale.SaleDate:yyyy-MM-dd HH:mm}");
            sb.AppendLine("---------------------------");
            
            // Each sale item gives one line; a missing Product leaves the name empty through the
            // null-conditional, so the line still shows quantity, unit price and total.
            foreach (var item in sale.Items)
            {
                sb.AppendLine($"{item.Product?.NameAr} - {item.Quantity} x {item.UnitPrice} = {item.Total} ₪");
            }
            
            sb.AppendLine("---------------------------");
            sb.AppendLine($"الإجمالي: {sale.FinalAmount} ₪");
            sb.AppendLine("\u001Ba\u0001");
            sb.AppendLine("شكراً لزيارتكم");
            sb.AppendLine("\u001DV\0"); // Cut paper

            await Task.CompletedTask;
        }

        public async Task PrintReportAsync(string reportContent)
        {
            await Task.CompletedTask;
        }
    }
}
