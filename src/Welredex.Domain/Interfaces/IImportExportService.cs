/*
 * Writes items of any type to a file and reads them back.
 */
namespace Welredex.Domain.Interfaces;

public interface IImportExportService<T>
{
    Task ExportAsync(IEnumerable<T> items, string filePath);
    Task<IEnumerable<T>> ImportAsync(string filePath);
}
