/*
 * Contract for bringing older data in from a SQLite or Excel file.
 */
namespace Welredex.Application.Interfaces;

public interface ILegacyImportService
{
    Task<bool> ImportFromSQLiteAsync(string filePath);
    Task<bool> ImportFromExcelAsync(string filePath);
}
