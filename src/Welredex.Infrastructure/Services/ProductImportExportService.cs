/*
 * Moves data between files, a legacy SQLite database and the application's unit of work.
 * ExportService writes any sequence into a one-sheet workbook table. LegacyImportService reads a
 * Products table from a SQLite file and maps each row with fallbacks for absent columns. It adds
 * every product to one unit of work and saves once, discarding everything if any step throws.
 * ProductImportExportService chooses CSV or Excel by file extension, and both formats share one
 * nine-column layout. Its import matches Excel headers by synonym, or CSV fields by position, and
 * returns the products without storing them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Welredex.Application.Interfaces;
using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;
using Microsoft.Data.Sqlite;

namespace Welredex.Infrastructure.Services
{
    public class ExportService : IExportService
    {
        /// <summary>
        /// InsertTable writes T's public properties as a header row at row 1 with one row per item
        /// below it. Column widths are fitted only after the data is in place.
        /// </summary>
        public async Task ExportToExcelAsync<T>(IEnumerable<T> data, string filePath, string sheetName = "Data")
        {
            using var workbook = new XLWorkbook();
            var worksheet = workbook.Worksheets.Add(sheetName);
            // Insert header and data automatically
            worksheet.Cell(1, 1).InsertTable(data);
            worksheet.Columns().AdjustToContents();
            workbook.SaveAs(filePath);
            // All the work above is synchronous; this await only gives the async method something
            // to await.
            await Task.CompletedTask;
        }
        public async Task ExportToPdfAsync<T>(IEnumerable<T> data, string filePath)
        {
            await Task.CompletedTask;
        }
    }
    public class LegacyImportService : ILegacyImportService
    {
        /// <summary>
        /// Every AddAsync and the final save or discard go through this one instance, which is what
        /// makes the import all-or-nothing from the caller's view.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;

        public LegacyImportService(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Returns false if the file is missing or anything throws, and true only after the single
        /// save succeeds.
        /// </summary>
        public async Task<bool> ImportFromSQLiteAsync(string filePath)
        {
            if (!File.Exists(filePath)) return false;

            try
            {
                // The builder turns the path into a connection string, so characters such as ';'
                // in the path stay part of the data source.
                var connectionString = new SqliteConnectionStringBuilder { DataSource = filePath }.ToString();
                using var connection = new SqliteConnection(connectionString);
                await connection.OpenAsync();
                var command = connection.CreateCommand();
                // The legacy DB schema is unknown - this is an attempt to map the most common columns
                command.CommandText = "SELECT * FROM Products";
                using var reader = await command.ExecuteReaderAsync();
                // A column the legacy table lacks, or a NULL in it, reads as null, so the fallbacks apply.
                var columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // The column set is checked first because indexing the reader by a name it lacks
                // throws. Matching ignores case, so a legacy "price" column satisfies "Price".
                object? Value(string column) => columns.Contains(column) && reader[column] is not DBNull ? reader[column] : null;
                while (await reader.ReadAsync())
                {
                    // For example, a row with Name "Tea", no NameAr, no Barcode and no Price gives
                    // NameAr "Tea", a barcode of the first 8 characters of a new Guid, and Price
                    // 0. A non-numeric text price makes Convert.ToDecimal throw, which sends the
                    // whole import to the catch.
                    var product = new Product
                    {
                        NameAr = Value("NameAr")?.ToString() ?? Value("Name")?.ToString() ?? "Unknown",
                        Barcode = Value("Barcode")?.ToString() ?? Guid.NewGuid().ToString().Substring(0, 8),
                        Price = Convert.ToDecimal(Value("Price") ?? 0),
                        CostPrice = Convert.ToDecimal(Value("CostPrice") ?? 0),
                        StockQuantity = Convert.ToDecimal(Value("StockQuantity") ?? 0)
                    };
                    // Products are only handed to the unit of work here; nothing is written until
                    // the save after the loop.
                    await _unitOfWork.Repository<Product>().AddAsync(product);
                }
                // Because the only save comes after every row is read, a failure on any row
                // reaches the catch before anything from this import is saved.
                await _unitOfWork.SaveChangesAsync();
                return true;
            }
            catch (Exception ex)
            {
                // What was added before the failure is let go, so that no later save stores half an import.
                Serilog.Log.Error(ex, "Legacy import from {FilePath} failed", filePath);
                await _unitOfWork.DiscardChangesAsync();
                return false;
            }
        }

        public Task<bool> ImportFromExcelAsync(string filePath)
        {
            return Task.FromResult(false);
        }
    }

    public class ProductImportExportService : IImportExportService<Product>
    {
        public async Task ExportAsync(IEnumerable<Product> items, string filePath)
        {
            // ToLower makes the check ignore case, so "items.CSV" goes to CSV; every other
            // extension, or none, takes the Excel path.
            string extension = Path.GetExtension(filePath).ToLower();
            
            if (extension == ".csv")
            {
                await ExportToCsvAsync(items, filePath);
                return;
            }

            // Default to Excel export using ClosedXML
            using var workbook = new XLWorkbook();
            var worksheet = workbook.Worksheets.Add("Products");

            // Headers
            worksheet.Cell(1, 1).Value = "Barcode";
            worksheet.Cell(1, 2).Value = "Name Ar";
            worksheet.Cell(1, 3).Value = "Name En";
            worksheet.Cell(1, 4).Value = "Price";
            worksheet.Cell(1, 5).Value = "Cost Price";
            worksheet.Cell(1, 6).Value = "Stock Quantity";
            worksheet.Cell(1, 7).Value = "Minimum Stock";
            worksheet.Cell(1, 8).Value = "Category ID";
            worksheet.Cell(1, 9).Value = "Is Pinned";

            // Data starts at row 2 because row 1 holds the headers.
            int row = 2;
            foreach (var p in items)
            {
                worksheet.Cell(row, 1).Value = p.Barcode;
                worksheet.Cell(row, 2).Value = p.NameAr;
                worksheet.Cell(row, 3).Value = p.NameEn;
                worksheet.Cell(row, 4).Value = p.Price;
                worksheet.Cell(row, 5).Value = p.CostPrice;
                worksheet.Cell(row, 6).Value = p.StockQuantity;
                worksheet.Cell(row, 7).Value = p.MinimumStockLevel;
                // A missing category becomes an empty cell; on import Guid.TryParse fails on it
                // and the category stays null.
                worksheet.Cell(row, 8).Value = p.CategoryId?.ToString() ?? string.Empty;
                // Pinned is written as 1 or 0, and the import treats exactly 1 as pinned.
                worksheet.Cell(row, 9).Value = p.IsPinned ? 1 : 0;
                row++;
            }

            worksheet.Columns().AdjustToContents();
            workbook.SaveAs(filePath);
            await Task.CompletedTask;
        }

        private async Task ExportToCsvAsync(IEnumerable<Product> items, string filePath)
        {
            var lines = new List<string>
            {
                "Barcode,Name Ar,Name En,Price,Cost Price,Stock Quantity,Minimum Stock,Category ID,Is Pinned"
            };

            foreach (var p in items)
            {
                // Invariant culture writes decimals with '.' and no grouping, so 12.5 is always
                // "12.5", which Parse reads back. Text fields are quoted with inner quotes
                // doubled. A null name or category interpolates as an empty quoted field.
                var line = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"\"{Quote(p.Barcode)}\",\"{Quote(p.NameAr)}\",\"{Quote(p.NameEn)}\",{p.Price},{p.CostPrice},{p.StockQuantity},{p.MinimumStockLevel},\"{p.CategoryId}\",{(p.IsPinned ? 1 : 0)}");
                lines.Add(line);
            }

            // Encoding.UTF8 writes a byte-order mark first; ReadAllLinesAsync detects and drops it
            // when the file is read back.
            await File.WriteAllLinesAsync(filePath, lines, Encoding.UTF8);
        }

        // A quote inside a quoted CSV field is written twice.
        private static string? Quote(string? text) => text?.Replace("\"", "\"\"");

        /// <summary>
        /// Only the first worksheet is read, and the products are returned new, with CreatedAt set
        /// to UTC now, without being stored.
        /// </summary>
        public async Task<IEnumerable<Product>> ImportAsync(string filePath)
        {
            string extension = Path.GetExtension(filePath).ToLower();

            if (extension == ".csv")
            {
                return await ImportFromCsvAsync(filePath);
            }

            var importedProducts = new List<Product>();
            using var workbook = new XLWorkbook(filePath);
            var worksheet = workbook.Worksheet(1);
            var rangeUsed = worksheet.RangeUsed();
            // An empty sheet has no used range, so it yields an empty list.
            if (rangeUsed == null) return importedProducts;

            // The header is the first row of the used range, which is sheet row 1 only if nothing
            // is above it.
            var headerRow = rangeUsed.Row(1);

            // 1. Extract Headers and Synonyms (mapping)
            int GetColumnIndex(string[] synonyms)
            {
                // Returns the column number of the first header cell whose trimmed text equals any
                // synonym, ignoring case, or -1 when none does.
                foreach (var cell in headerRow.Cells())
                {
                    var val = cell.Value.ToString().Trim();
                    if (synonyms.Any(s => val.Equals(s, StringComparison.OrdinalIgnoreCase)))
                        return cell.Address.ColumnNumber;
                }
                return -1;
            }

            // Each list's first entry is the exported header; the others accept sheets headed in
            // Arabic or with shorter English names.
            var colBarcode = GetColumnIndex(new[] { "Barcode", "الباركود", "باركود" });
            var colNameAr = GetColumnIndex(new[] { "Name Ar", "الاسم العربي", "الاسم", "اسم المنتج" });
            var colNameEn = GetColumnIndex(new[] { "Name En", "الاسم الانجليزي", "الاسم (EN)" });
            var colPrice = GetColumnIndex(new[] { "Price", "سعر البيع", "السعر", "سعر" });
            var colCostPrice = GetColumnIndex(new[] { "Cost Price", "سعر التكلفة", "التكلفة", "تكلفة" });
            var colStockQty = GetColumnIndex(new[] { "Stock Quantity", "الكمية", "المخزون", "الكمية المتوفرة" });
            var colMinStock = GetColumnIndex(new[] { "Minimum Stock", "الحد الأدنى", "تنبيه النقص" });
            var colCategoryId = GetColumnIndex(new[] { "Category ID", "المجلد", "رقم التصنيف", "Category" });
            var colIsPinned = GetColumnIndex(new[] { "Is Pinned", "تثبيت", "Pinned" });

            // Let's default to columns 1 to 9 if they are completely missing!
            if (colBarcode == -1) colBarcode = 1;
            // Together with the barcode fallback, each unmatched column takes its position in the
            // export layout. For example, a sheet with no price header reads prices from column 4.
            if (colNameAr == -1) colNameAr = 2;
            if (colNameEn == -1) colNameEn = 3;
            if (colPrice == -1) colPrice = 4;
            if (colCostPrice == -1) colCostPrice = 5;
            if (colStockQty == -1) colStockQty = 6;
            if (colMinStock == -1) colMinStock = 7;
            if (colCategoryId == -1) colCategoryId = 8;
            if (colIsPinned == -1) colIsPinned = 9;

            // 2. Extract Values
            var rows = rangeUsed.RowsUsed().Skip(1); // Skip header row

            // A blank cell gives 0 and a numeric cell is used as is. For text, everything but
            // digits, '.' and '-' is removed before an invariant parse, so "1,250.50 SAR" becomes
            // 1250.50 and "n/a" becomes 0. A number too large for decimal makes the cast throw,
            // and that row is skipped.
            decimal ParseDecimalFromCell(IXLCell cell)
            {
                if (cell.Value.IsBlank) return 0;
                if (cell.Value.IsNumber) return (decimal)cell.Value.GetNumber();
                var text = System.Text.RegularExpressions.Regex.Replace(cell.Value.ToString(), @"[^\d\.\-]", "");
                return decimal.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
            }

            // Numeric cells are truncated, so 1.9 gives 1 and 0.9 gives 0. For text, only digits
            // and '-' are kept, so "yes" gives 0.
            int ParseIntFromCell(IXLCell cell)
            {
                if (cell.Value.IsBlank) return 0;
                if (cell.Value.IsNumber) return (int)cell.Value.GetNumber();
                var text = System.Text.RegularExpressions.Regex.Replace(cell.Value.ToString(), @"[^\d\-]", "");
                return int.TryParse(text, out var i) ? i : 0;
            }

            // A blank cell, or text that trims to nothing, returns null; any other text is
            // returned trimmed.
            string? GetStringFromCell(int col, IXLRangeRow row)
            {
                if (col <= 0) return null;
                var val = row.Cell(col).Value;
                if (val.IsBlank) return null;
                var text = val.ToString().Trim();
                return string.IsNullOrWhiteSpace(text) ? null : text;
            }

            // RowsUsed skips rows with nothing in them. Any exception while building one row drops
            // only that row.
            foreach (var row in rows)
            {
                try
                {
                    var p = new Product
                    {
                        Barcode = GetStringFromCell(colBarcode, row),
                        NameAr = GetStringFromCell(colNameAr, row) ?? string.Empty,
                        NameEn = GetStringFromCell(colNameEn, row) ?? string.Empty,
                        Price = ParseDecimalFromCell(row.Cell(colPrice)),
                        CostPrice = ParseDecimalFromCell(row.Cell(colCostPrice)),
                        StockQuantity = ParseDecimalFromCell(row.Cell(colStockQty)),
                        MinimumStockLevel = ParseDecimalFromCell(row.Cell(colMinStock)),
                        CategoryId = Guid.TryParse(GetStringFromCell(colCategoryId, row), out var catId) ? catId : null,
                        IsPinned = ParseIntFromCell(row.Cell(colIsPinned)) == 1,
                        CreatedAt = DateTime.UtcNow
                    };

                    // A row without an Arabic name is dropped even if it has an English name.
                    if (!string.IsNullOrWhiteSpace(p.NameAr))
                        importedProducts.Add(p);
                }
                catch (Exception) { continue; }
            }
            return importedProducts;
        }

        private async Task<IEnumerable<Product>> ImportFromCsvAsync(string filePath)
        {
            var products = new List<Product>();
            var lines = await File.ReadAllLinesAsync(filePath);
            // An empty file, or one with only a header line, yields an empty list.
            if (lines.Length <= 1) return products;

            // Skip header
            foreach (var line in lines.Skip(1))
            {
                // A line with fewer than two fields is skipped; a blank line parses to one empty
                // field, so it is skipped too.
                var parts = ParseCsvLine(line);
                // Support minimum required columns
                if (parts.Length >= 2)
                {
                    try
                    {
                        // ParseCsvLine has already removed the enclosing quotes; Trim('"') removes
                        // only stray quotes left at the ends.
                        var rawBarcode = parts.Length > 0 ? parts[0].Trim('"').Trim() : null;
                        var p = new Product
                        {
                            Barcode = string.IsNullOrWhiteSpace(rawBarcode) ? null : rawBarcode,
                            NameAr = parts.Length > 1 ? parts[1].Trim('"').Trim() : string.Empty,
                            NameEn = parts.Length > 2 ? parts[2].Trim('"').Trim() : string.Empty,
                            Price = parts.Length > 3 ? Parse(parts[3]) : 0,
                            CostPrice = parts.Length > 4 ? Parse(parts[4]) : 0,
                            StockQuantity = parts.Length > 5 ? Parse(parts[5]) : 0,
                            MinimumStockLevel = parts.Length > 6 ? Parse(parts[6]) : 0,
                            CategoryId = parts.Length > 7 && Guid.TryParse(parts[7].Trim('"'), out var catId) ? catId : null,
                            IsPinned = parts.Length > 8 && parts[8].Trim() == "1",
                            CreatedAt = DateTime.UtcNow
                        };
                        // The Arabic name is the only field a row must have to be kept.
                        if (!string.IsNullOrWhiteSpace(p.NameAr))
                            products.Add(p);
                    }
                    catch { }
                }
            }
            return products;
        }

        /// <summary>
        /// Splits one line on commas that are outside quotes. A quote toggles quoting, except that
        /// two quotes inside a quoted field add one literal quote. For example, "Say ""hi""",5
        /// gives [Say "hi", 5].
        /// </summary>
        private string[] ParseCsvLine(string line)
        {
            var result = new List<string>();
            bool inQuotes = false;
            var current = new System.Text.StringBuilder();

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                // This check must come before the plain toggle, or a doubled quote would close and
                // reopen the field and be lost.
                if (c == '"' && inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append(c);
                    i++;
                }
                else if (c == '"')
                {
                    inQuotes = !inQuotes;
                }
                else if (c == ',' && !inQuotes)
                {
                    result.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
            // The last field has no comma after it, so it is added here. "a," gives ["a", ""] and
            // an empty line gives [""].
            result.Add(current.ToString());
            return result.ToArray();
        }

        /// <summary>
        /// Keeps only digits, '.' and '-' and parses with invariant culture, so "1,250.00" gives
        /// 1250.00. Text that still will not parse, such as "1.2.3", gives 0.
        /// </summary>
        internal static decimal Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0;
            text = System.Text.RegularExpressions.Regex.Replace(text, @"[^\d\.\-]", "");
            return decimal.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var res) ? res : 0;
        }
    }
}
