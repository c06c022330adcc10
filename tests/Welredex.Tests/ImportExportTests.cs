/*
 * Checks the file-based data paths. It covers the product import/export service round-tripping
 * xlsx and csv, reading a workbook with Arabic headers built by hand, the generic Excel report
 * export, and importing products from legacy SQLite databases. Files are written under app.Folder,
 * and the results are compared field by field after they are read back.
 */
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using Welredex.Application.Interfaces;
using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;

namespace Welredex.Tests;

public class ImportExportTests
{
    /// <summary>
    /// The test runs once for each extension through the same service, so the format must follow
    /// from the file name.
    /// </summary>
    [Theory]
    [InlineData("products.xlsx")]
    [InlineData("products.csv")]
    public async Task Products_written_are_read_back(string fileName)
    {
        await using var app = await TestApp.StartAsync();
        var service = app.Get<IImportExportService<Product>>();
        // The category id is a random Guid that matches no stored category. It only has to survive
        // the round trip.
        var categoryId = Guid.NewGuid();
        var products = new[]
        {
            new Product { Barcode = "6251", NameAr = "حليب", NameEn = "Milk", Price = 4.5m, CostPrice = 3, StockQuantity = 12, MinimumStockLevel = 2, CategoryId = categoryId, IsPinned = true },
            new Product { NameAr = "خبز", Price = 1, StockQuantity = 30 }
        };
        var path = Path.Combine(app.Folder, fileName);

        await service.ExportAsync(products, path);
        var read = (await service.ImportAsync(path)).ToList();

        Assert.Equal(2, read.Count);
        Assert.Equal(("6251", "حليب", "Milk", 4.5m, 3m, 12m, 2m, (Guid?)categoryId, true),
            (read[0].Barcode, read[0].NameAr, read[0].NameEn, read[0].Price, read[0].CostPrice, read[0].StockQuantity, read[0].MinimumStockLevel, read[0].CategoryId, read[0].IsPinned));
        Assert.Equal(("خبز", 1m, 30m, false), (read[1].NameAr, read[1].Price, read[1].StockQuantity, read[1].IsPinned));
        // A product that had no barcode must come back with null rather than an empty string, and
        // with IsPinned false.
        Assert.Null(read[1].Barcode);
    }

    [Fact]
    public async Task An_xlsx_with_arabic_headers_is_read_and_rows_without_a_name_are_skipped()
    {
        await using var app = await TestApp.StartAsync();
        var path = Path.Combine(app.Folder, "arabic.xlsx");
        using (var workbook = new XLWorkbook())
        {
            var sheet = workbook.Worksheets.Add("منتجات");
            // Columns are found by these Arabic header names.
            string[] headers = { "اسم المنتج", "سعر البيع", "الباركود", "الكمية" };
            for (var i = 0; i < headers.Length; i++) sheet.Cell(1, i + 1).Value = headers[i];
            sheet.Cell(2, 1).Value = "شاي"; sheet.Cell(2, 2).Value = 7.25; sheet.Cell(2, 3).Value = "111"; sheet.Cell(2, 4).Value = 9;
            // Row 3 has no name, so it is skipped even though it has a price and a barcode.
            sheet.Cell(3, 2).Value = 3; sheet.Cell(3, 3).Value = "222";
            // A price entered as text with a currency sign must still parse, here to 12.
            sheet.Cell(4, 1).Value = "قهوة"; sheet.Cell(4, 2).Value = "12 ₪";
            workbook.SaveAs(path);
        }

        var read = (await app.Get<IImportExportService<Product>>().ImportAsync(path)).ToList();

        Assert.Equal(new[] { "شاي", "قهوة" }, read.Select(p => p.NameAr));
        Assert.Equal((7.25m, "111", 9m), (read[0].Price, read[0].Barcode, read[0].StockQuantity));
        Assert.Equal(12m, read[1].Price);
    }

    [Fact]
    public async Task A_report_is_exported_to_a_readable_workbook()
    {
        await using var app = await TestApp.StartAsync();
        var path = Path.Combine(app.Folder, "report.xlsx");
        var rows = new[] { new { InvoiceNumber = "INV-1", FinalAmount = 15.5m }, new { InvoiceNumber = "INV-2", FinalAmount = 4m } };

        // Row 1 holds the anonymous type's property names as headers and data starts at row 2, so
        // INV-2 lands in row 3.
        await app.Get<IExportService>().ExportToExcelAsync(rows, path, "Sales");

        using var workbook = new XLWorkbook(path);
        var sheet = workbook.Worksheet("Sales");
        Assert.Equal("InvoiceNumber", sheet.Cell(1, 1).GetString());
        Assert.Equal("INV-2", sheet.Cell(3, 1).GetString());
        Assert.Equal(15.5, sheet.Cell(2, 2).GetDouble());
    }

    [Fact]
    public async Task Legacy_products_are_imported_from_a_sqlite_file_and_a_missing_file_is_refused()
    {
        await using var app = await TestApp.StartAsync();
        // Pooling=False means no pooled connection keeps the file open once the using ends.
        string LegacyFile(string name, string sql)
        {
            var path = Path.Combine(app.Folder, name);
            using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
            return path;
        }
        // Two rows: one complete, and one with a NULL barcode and a NULL cost.
        var legacy = LegacyFile("legacy.db", """
            CREATE TABLE Products (NameAr TEXT, Barcode TEXT, Price REAL, CostPrice REAL, StockQuantity REAL);
            INSERT INTO Products VALUES ('زيت', '999', 20.5, 15, 8), ('ملح', NULL, 2, NULL, 40);
            """);
        // Another layout: a Name beside NameAr, and no cost column.
        var older = LegacyFile("older.db", """
            CREATE TABLE Products (NameAr TEXT, Name TEXT, Barcode TEXT, Price REAL, StockQuantity REAL);
            INSERT INTO Products VALUES (NULL, 'خل', 'V-1', 3, 12);
            """);
        var importer = app.Get<ILegacyImportService>();

        // A path with no file behind it returns false instead of throwing.
        Assert.False(await importer.ImportFromSQLiteAsync(Path.Combine(app.Folder, "missing.db")));
        Assert.True(await importer.ImportFromSQLiteAsync(legacy));
        Assert.True(await importer.ImportFromSQLiteAsync(older));

        var oil = (await app.UnitOfWork.Repository<Product>().FindAsync(p => p.NameAr == "زيت")).Single();
        Assert.Equal(("999", 20.5m, 15m, 8m), (oil.Barcode, oil.Price, oil.CostPrice, oil.StockQuantity));
        var salt = (await app.UnitOfWork.Repository<Product>().FindAsync(p => p.NameAr == "ملح")).Single();
        // The NULL barcode is replaced by a value 8 characters long, and the NULL cost becomes 0.
        Assert.Equal((8, 0m, 40m), (salt.Barcode!.Length, salt.CostPrice, salt.StockQuantity));
        var vinegar = (await app.UnitOfWork.Repository<Product>().FindAsync(p => p.NameAr == "خل")).Single();
        // In the older layout NameAr is NULL, so the name comes from the Name column, and the
        // missing cost column reads as 0.
        Assert.Equal(("V-1", 3m, 0m, 12m), (vinegar.Barcode, vinegar.Price, vinegar.CostPrice, vinegar.StockQuantity));
    }
}
