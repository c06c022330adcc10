/*
 * Builds receipts and tabular reports as WPF FlowDocuments. Each public method assembles its
 * document with NewDocument, AddLines and NewRow and then hands it to PrintAsync. PrintAsync picks
 * the print queue, keeps the dialog's default queue when the named printer cannot be found, and
 * may show a modal preview whose cancellation prints nothing. Printing never opens the
 * printer-selection dialog.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Welredex.Application.Services;
using Welredex.Domain.Entities;

namespace Welredex.WPF.Services;

/// <summary>
/// Lays out receipts and reports as flow documents and prints them through WPF printing, on the
/// printer named by the PrinterName setting, after a preview when ShowPrintPreview is set.
/// </summary>
public class PrintService
{
    private readonly SettingsService _settingsService;
    private readonly SystemSettings _systemSettings;

    public PrintService(SettingsService settingsService, SystemSettings systemSettings)
    {
        _settingsService = settingsService;
        _systemSettings = systemSettings;
    }

    /// <summary>
    /// A line whose item has no loaded Product prints with an empty name, and a null customerName
    /// prints the cash-customer label.
    /// </summary>
    public async Task PrintReceiptAsync(Sale sale, IEnumerable<SaleItem> items, string? customerName)
    {
        var symbol = sale.CurrencySymbol;
        var document = NewDocument(300);
        document.Blocks.Add(new Paragraph(new Bold(new Run(await _settingsService.GetSettingAsync("StoreName", "متجري POS"))))
        {
            TextAlignment = TextAlignment.Center,
            FontSize = 16
        });
        AddLines(document,
            $"فاتورة رقم: {sale.InvoiceNumber}",
            $"التاريخ: {sale.SaleDate.ToLocalTime():yyyy/MM/dd HH:mm}",
            $"العميل: {customerName ?? "عميل نقدي"}",
            "--------------------------------");
        AddLines(document, items.Select(i => $"{i.Product?.NameAr}  {i.Quantity:N2} × {i.UnitPrice:N2} = {i.Total:N2} {symbol}").ToArray());
        AddLines(document,
            "--------------------------------",
            $"الخصم: {sale.DiscountAmount:N2} {symbol}",
            $"الضريبة: {sale.TaxAmount:N2} {symbol}",
            $"الإجمالي النهائي: {sale.FinalAmount:N2} {symbol}");
        // Each payment prints one line, with the on-credit label for PaymentMethod.OnCredit and
        // the paid label for every other method.
        AddLines(document, sale.Payments.Select(p => $"{(p.Method == PaymentMethod.OnCredit ? "آجل" : "مدفوع")}: {p.Amount:N2} {symbol}").ToArray());
        AddLines(document, "شكراً لزيارتكم");

        await PrintAsync(document, $"فاتورة {sale.InvoiceNumber}");
    }

    /// <summary>
    /// fields names the public properties read from each row by reflection, in column order, and
    /// headers gives the header cells in the same order; the number of columns follows fields.
    /// </summary>
    public async Task PrintReportAsync(string title, IEnumerable<object> rows, string[] fields, string[] headers)
    {
        var document = NewDocument(700);
        document.Blocks.Add(new Paragraph(new Bold(new Run(title))) { FontSize = 18, TextAlignment = TextAlignment.Center });

        var table = new Table { CellSpacing = 0, BorderBrush = System.Windows.Media.Brushes.Gray, BorderThickness = new Thickness(0.5) };
        foreach (var _ in fields) table.Columns.Add(new TableColumn());
        var group = new TableRowGroup();
        group.Rows.Add(NewRow(headers.Select(h => (object?)h), bold: true));
        foreach (var row in rows)
            group.Rows.Add(NewRow(fields.Select(f => row.GetType().GetProperty(f)?.GetValue(row)), bold: false));
        table.RowGroups.Add(group);
        document.Blocks.Add(table);

        await PrintAsync(document, title);
    }

    /// <summary>
    /// ColumnWidth sets the width of the text columns the document is laid out in: 300 for receipts
    /// and 700 for reports.
    /// </summary>
    private static FlowDocument NewDocument(double width) => new()
    {
        FlowDirection = FlowDirection.RightToLeft,
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
        FontSize = 12,
        PagePadding = new Thickness(10),
        ColumnWidth = width
    };

    private static void AddLines(FlowDocument document, params string[] lines)
    {
        foreach (var line in lines) document.Blocks.Add(new Paragraph(new Run(line)) { Margin = new Thickness(0, 2, 0, 2) });
    }

    private static TableRow NewRow(IEnumerable<object?> values, bool bold)
    {
        var row = new TableRow();
        foreach (var value in values)
        {
            // Decimals get two places and group separators in the current culture, so 1234.5 gives
            // 1,234.50 under an English culture. Dates are shown without seconds, and null gives
            // an empty cell.
            var text = value switch
            {
                decimal d => d.ToString("N2"),
                DateTime date => date.ToString("yyyy/MM/dd HH:mm"),
                _ => value?.ToString() ?? string.Empty
            };
            row.Cells.Add(new TableCell(new Paragraph(bold ? new Bold(new Run(text)) : new Run(text)))
            {
                BorderBrush = System.Windows.Media.Brushes.Gray,
                BorderThickness = new Thickness(0.5),
                Padding = new Thickness(4)
            });
        }
        return row;
    }

    private async Task PrintAsync(FlowDocument document, string description)
    {
        var dialog = new PrintDialog();
        var printerName = await _settingsService.GetSettingAsync("PrinterName", "");
        try
        {
            // GetPrintQueue throws for a name the local print server does not know; the catch logs
            // a warning and the dialog keeps its default queue.
            if (!string.IsNullOrWhiteSpace(printerName)) dialog.PrintQueue = new LocalPrintServer().GetPrintQueue(printerName);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Printer {PrinterName} not found, printing on the default printer", printerName);
        }

        // Only the preview's Print button makes ShowPreview return true; closing the window any
        // other way returns false and skips printing.
        if (_systemSettings.ShowPrintPreview && !ShowPreview(document, description)) return;

        // PrintDocument is called without ShowDialog, so the document goes to the chosen queue
        // with no printer dialog shown to the user.
        dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, description);
    }

    private static bool ShowPreview(FlowDocument document, string title)
    {
        var reader = new FlowDocumentScrollViewer { Document = document };
        var print = new Button { Content = "طباعة", Padding = new Thickness(20, 5, 20, 5), Margin = new Thickness(10), IsDefault = true };
        var panel = new DockPanel();
        DockPanel.SetDock(print, Dock.Bottom);
        panel.Children.Add(print);
        panel.Children.Add(reader);
        var window = new Window
        {
            Title = $"معاينة: {title}",
            Content = panel,
            Width = 800,
            Height = 700,
            FlowDirection = FlowDirection.RightToLeft,
            Owner = System.Windows.Application.Current.MainWindow,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // Setting DialogResult closes the modal window and makes ShowDialog return true; because
        // IsDefault is set, pressing Enter has the same effect as clicking Print.
        print.Click += (_, _) => window.DialogResult = true;
        var result = window.ShowDialog() == true;
        // The document is detached from the closed viewer so it is no longer hosted by any element
        // when PrintAsync paginates it for printing.
        reader.Document = null;
        return result;
    }
}
