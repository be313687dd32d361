/*
 * Turns a ReportTable (title, subtitle, columns, rows and an optional footer) into a
 * semicolon-separated CSV file, an .xlsx workbook or a printed WPF FlowDocument. Each Save method
 * asks for a path through AskPath, calls the matching Write method and then shows a success
 * message; the Write methods can also be called directly with a path. All three outputs turn
 * values into text through Cell using Turkish culture. Rows shorter than the column list get empty
 * cells, and values beyond the column count are dropped. Excel is the only format that writes
 * numeric columns as real numbers rather than formatted text.
 */
using Microsoft.Win32;
using SellaNor.Models;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Excel = ClosedXML.Excel;
using Table = System.Windows.Documents.Table;

namespace SellaNor.Helpers;

// Raporları CSV / Excel / PDF / Yazdır olarak dışa aktarır. Bütün raporlar
// aynı ReportTable modelini paylaştığı için bir kez yazılan tüm raporlarda
// çalışır.
public static class Exporter
{
    /// <summary>
    /// Every format call uses Turkish number rules, so 1234.5 with format "N2" becomes "1.234,50".
    /// </summary>
    private static readonly CultureInfo Tr = new("tr-TR");

    /// <summary>
    /// Lets code outside this class get exactly the text the exports write for a value.
    /// </summary>
    public static string Format(object? v, ReportColumn c) => Cell(v, c);

    // -------------------------------------------------------------------------
    // Hücre biçimleme (ham veri DB'de kalır; sadece dışarıya giderken değişir)
    // -------------------------------------------------------------------------
    private static string Cell(object? v, ReportColumn c)
    {
        // Null is also what missing cells in short rows arrive as, so they come out empty.
        if (v is null) return "";
        // Numeric columns use Effective, and other columns use Format only when it is set. Any
        // other value, including a non-IFormattable value in a numeric column, falls back to plain
        // ToString.
        if (c.Numeric && v is IFormattable nf) return nf.ToString(c.Effective, Tr);
        if (!c.Numeric && !string.IsNullOrEmpty(c.Format) && v is IFormattable nf2)
            return nf2.ToString(c.Format, Tr);
        return v.ToString() ?? "";
    }

    // -------------------------------------------------------------------------
    // CSV (noktalı virgül + UTF-8 BOM → Excel Türkçe açar)
    // -------------------------------------------------------------------------
    public static void SaveCsv(ReportTable t)
    {
        // A cancelled dialog returns null, so nothing is written and no message is shown.
        var path = AskPath(t.Title, "CSV dosyası (*.csv)|*.csv");
        if (path is null) return;
        WriteCsv(t, path);
        Dialog.Success("CSV kaydedildi:\n" + path, "Başarılı");
    }

    public static void WriteCsv(ReportTable t, string path)
    {
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(";", t.Columns.Select(c => Esc(c.Header))));
        foreach (var r in t.Rows)
            sb.AppendLine(string.Join(";", t.Columns.Select((c, i) => Esc(Cell(i < r.Length ? r[i] : null, c)))));
        if (t.Footer is not null)
            sb.AppendLine(string.Join(";", t.Columns.Select((c, i) =>
                Esc(Cell(i < t.Footer.Length ? t.Footer[i] : null, c)))));

        // WriteAllText replaces any existing file at the path.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>
    /// A field containing ';', '"' or a newline is wrapped in quotes with inner quotes doubled, so
    /// a"b;c becomes "a""b;c".
    /// </summary>
    private static string Esc(string s)
        => s.Contains(';') || s.Contains('"') || s.Contains('\n')
            ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;

    // -------------------------------------------------------------------------
    // Excel (ClosedXML — sayılar gerçek sayı olarak yazılır, toplamlanabilir)
    // -------------------------------------------------------------------------
    public static void SaveExcel(ReportTable t)
    {
        var path = AskPath(t.Title, "Excel dosyası (*.xlsx)|*.xlsx");
        if (path is null) return;
        WriteExcel(t, path);
        Dialog.Success("Excel kaydedildi:\n" + path, "Başarılı");
    }

    public static void WriteExcel(ReportTable t, string path)
    {
        // Disposing the workbook after SaveAs releases it once the file is written.
        using var wb = new Excel.XLWorkbook();
        var ws = wb.AddWorksheet("Rapor");

        // Row 1 holds the title and the optional subtitle takes row 2. One blank row follows, so
        // the header lands on row 3 without a subtitle or row 4 with one.
        int row = 1;
        ws.Cell(row, 1).Value = t.Title;
        ws.Cell(row, 1).Style.Font.Bold = true;
        ws.Cell(row, 1).Style.Font.FontSize = 14;
        row++;
        if (!string.IsNullOrWhiteSpace(t.Subtitle))
        {
            ws.Cell(row, 1).Value = t.Subtitle;
            row++;
        }
        row++; // boşluk

        // Remembered so the auto-filter is attached to the header row rather than the title block.
        int headerRow = row;
        for (int i = 0; i < t.Columns.Count; i++)
        {
            var cell = ws.Cell(row, i + 1);
            cell.Value = t.Columns[i].Header;
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = Excel.XLColor.FromArgb(236, 225, 245);
        }
        row++;

        foreach (var r in t.Rows)
        {
            for (int i = 0; i < t.Columns.Count; i++)
            {
                var c = t.Columns[i];
                var v = i < r.Length ? r[i] : null;
                var cell = ws.Cell(row, i + 1);
                // Only non-string convertible values in numeric columns are stored as doubles with
                // a thousands format. Strings and other values go through Cell and are stored as
                // text.
                if (c.Numeric && v is IConvertible && v is not string)
                {
                    cell.Value = Convert.ToDouble(v, Tr);
                    cell.Style.NumberFormat.Format = "#,##0.00";
                }
                else
                {
                    cell.Value = Cell(v, c);
                }
            }
            row++;
        }

        // The footer row is written straight after the last data row, in bold with a thin top
        // border.
        if (t.Footer is not null)
        {
            for (int i = 0; i < t.Columns.Count; i++)
            {
                var c = t.Columns[i];
                var v = i < t.Footer.Length ? t.Footer[i] : null;
                var cell = ws.Cell(row, i + 1);
                cell.Style.Font.Bold = true;
                cell.Style.Border.TopBorder = Excel.XLBorderStyleValues.Thin;
                if (c.Numeric && v is IConvertible && v is not string)
                {
                    cell.Value = Convert.ToDouble(v, Tr);
                    cell.Style.NumberFormat.Format = "#,##0.00";
                }
                else cell.Value = Cell(v, c);
            }
        }

        // Otomatik filtre (sıralama/filtreleme Excel'in kendi özelliği)
        ws.Range(headerRow, 1, headerRow, t.Columns.Count).SetAutoFilter();
        // Runs after all cells are filled, because widths are measured from the existing contents.
        ws.Columns().AdjustToContents();
        wb.SaveAs(path);
    }

    // -------------------------------------------------------------------------
    // PDF (Windows'un yerleşik baskı sistemi — "Microsoft Print to PDF")
    // -------------------------------------------------------------------------
    public static void PrintPdf(ReportTable t)
    {
        // The document is built before the dialog opens; if the dialog is cancelled, it is simply
        // discarded.
        var doc = BuildFlowDocument(t);
        var dlg = new PrintDialog();
        if (dlg.ShowDialog() != true) return;

        // Sizing the page to the chosen printer's printable area and setting ColumnWidth to the
        // full width keeps the FlowDocument from splitting text into several columns.
        doc.PageHeight = dlg.PrintableAreaHeight;
        doc.PageWidth = dlg.PrintableAreaWidth;
        doc.ColumnWidth = dlg.PrintableAreaWidth;
        dlg.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, t.Title);
        Dialog.Info("PDF için yazıcı seçiminde 'Microsoft Print to PDF' kullanabilirsiniz.", "PDF / Yazdır");
    }

    /// <summary>
    /// Builds a title paragraph, an optional grey subtitle and one table. The header row sits in
    /// its own row group, while the body group holds the data rows and the footer row.
    /// </summary>
    private static FlowDocument BuildFlowDocument(ReportTable t)
    {
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 10,
            PagePadding = new Thickness(28)
        };

        doc.Blocks.Add(new Paragraph(new Run(t.Title))
        {
            FontSize = 16, FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 2)
        });
        if (!string.IsNullOrWhiteSpace(t.Subtitle))
            doc.Blocks.Add(new Paragraph(new Run(t.Subtitle))
            { FontSize = 10, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 8) });

        var table = new Table { CellSpacing = 0 };
        foreach (var c in t.Columns)
            table.Columns.Add(new TableColumn { Width = new GridLength(c.Width) });

        var head = new TableRowGroup();
        // Uses the same lavender as the Excel header fill.
        var hr = new TableRow { Background = new SolidColorBrush(Color.FromRgb(236, 225, 245)) };
        foreach (var c in t.Columns)
            hr.Cells.Add(new TableCell(new Paragraph(new Run(c.Header))
            {
                FontWeight = FontWeights.Bold,
                TextAlignment = c.Numeric ? TextAlignment.Right : TextAlignment.Left
            }) { Padding = new Thickness(4, 3, 4, 3) });
        head.Rows.Add(hr);
        table.RowGroups.Add(head);

        var body = new TableRowGroup();
        foreach (var r in t.Rows)
        {
            var tr = new TableRow();
            for (int i = 0; i < t.Columns.Count; i++)
            {
                var c = t.Columns[i];
                tr.Cells.Add(new TableCell(new Paragraph(
                    new Run(Cell(i < r.Length ? r[i] : null, c)))
                {
                    // Numeric columns are right-aligned here and in the header and footer, so
                    // digits line up.
                    TextAlignment = c.Numeric ? TextAlignment.Right : TextAlignment.Left
                })
                {
                    Padding = new Thickness(4, 2, 4, 2),
                    BorderBrush = Brushes.Gainsboro,
                    BorderThickness = new Thickness(0, 0, 0, 0.5)
                });
            }
            body.Rows.Add(tr);
        }
        if (t.Footer is not null)
        {
            // The footer gets a lighter tint and a grey top rule to separate totals from data.
            var fr = new TableRow { Background = new SolidColorBrush(Color.FromRgb(243, 238, 250)) };
            for (int i = 0; i < t.Columns.Count; i++)
            {
                var c = t.Columns[i];
                fr.Cells.Add(new TableCell(new Paragraph(
                    new Run(Cell(i < t.Footer.Length ? t.Footer[i] : null, c)))
                {
                    FontWeight = FontWeights.Bold,
                    TextAlignment = c.Numeric ? TextAlignment.Right : TextAlignment.Left
                })
                {
                    Padding = new Thickness(4, 3, 4, 3),
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(0, 1, 0, 0)
                });
            }
            body.Rows.Add(fr);
        }
        table.RowGroups.Add(body);
        doc.Blocks.Add(table);
        return doc;
    }

    private static string? AskPath(string title, string filter)
    {
        // Splitting on invalid file-name characters and rejoining removes them, so "Satış/Rapor"
        // becomes "SatışRapor" before the yyyyMMdd_HHmm time stamp is appended.
        var safe = string.Concat(title.Split(Path.GetInvalidFileNameChars()));
        var dlg = new SaveFileDialog
        {
            Title = "Dışa Aktar",
            Filter = filter,
            FileName = $"{safe}_{System.DateTime.Now:yyyyMMdd_HHmm}"
        };
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }
}
