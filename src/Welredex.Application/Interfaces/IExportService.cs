/*
 * Contract for writing any sequence of items to an Excel or PDF file.
 */
namespace Welredex.Application.Interfaces;

public interface IExportService
{
    Task ExportToExcelAsync<T>(IEnumerable<T> data, string filePath, string sheetName = "Data");
    Task ExportToPdfAsync<T>(IEnumerable<T> data, string filePath);
}
