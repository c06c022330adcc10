/*
 * Prints a sale's receipt, or a report given as text.
 */
using Welredex.Domain.Entities;

namespace Welredex.Domain.Interfaces;

public interface IPrintService
{
    Task PrintReceiptAsync(Sale sale);
    Task PrintReportAsync(string reportContent);
}
