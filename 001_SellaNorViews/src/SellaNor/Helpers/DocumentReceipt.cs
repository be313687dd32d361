/*
 * Builds a printable A4 receipt for a document and its lines, then sends it to the printer the
 * user picks. Print calls Build first, shows the print dialog, and only then sizes the pages to
 * that printer's printable area. Build stacks blocks from top to bottom: an optional logo, the
 * company name, an optional branch, the document type, a label/value info table, the line table
 * with a shaded header, the totals and an optional note. Every table cell in both tables comes
 * from Cell.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SellaNor.Models;
using SellaNor.Services;
using Table = System.Windows.Documents.Table;

namespace SellaNor.Helpers
{
    /// <summary>
    /// Belgeyi A4 fis olarak yazdirir (WPF FlowDocument -> PrintDialog).
    /// </summary>
    public static class DocumentReceipt
    {
        public static void Print(Document doc, IReadOnlyList<DocumentLine> lines,
                                 string companyName, string branchName)
        {
            // Build runs before the dialog, so the receipt is assembled even when the user cancels
            // and is then thrown away.
            var fd = Build(doc, lines, companyName, branchName);
            var pd = new PrintDialog();
            if (pd.ShowDialog() != true) return;
            // The page size depends on the printer chosen in the dialog, so it can only be set
            // after ShowDialog returns true.
            fd.PageHeight = pd.PrintableAreaHeight;
            fd.PageWidth = pd.PrintableAreaWidth;
            // A column width equal to the full printable width keeps the content in one column;
            // otherwise a FlowDocument lays out several narrow columns on a wide page.
            fd.ColumnWidth = pd.PrintableAreaWidth;
            IDocumentPaginatorSource src = fd;
            pd.PrintDocument(src.DocumentPaginator, doc.FisNo);
        }

        private static FlowDocument Build(Document doc, IReadOnlyList<DocumentLine> lines,
                                          string companyName, string branchName)
        {
            var fd = new FlowDocument
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11,
                PagePadding = new Thickness(36),
            };

            // LOGO (sol ust). Sirket logosu CompanyService.GetLogos ile
            // okunuyor; varsa fisin ustune koyuyorum. Yoksa atliyorum.
            try
            {
                // The whole logo step sits inside one try block, so any failure while finding the
                // company, loading its logo or decoding the image leaves the receipt without a
                // logo, and printing continues.
                var company = Session.CurrentCompany;
                byte[]? logo = null;
                if (company != null)
                {
                    // Only the first item of the tuple returned by GetLogos is used as the logo
                    // bytes.
                    var svc = new CompanyService();
                    (logo, _) = svc.GetLogos(company.Id);
                }
                if (logo != null && logo.Length > 0)
                {
                    var bmp = new BitmapImage();
                    using (var ms = new MemoryStream(logo))
                    {
                        bmp.BeginInit();
                        // OnLoad makes EndInit read the whole stream at once, so the bitmap stays
                        // usable after the MemoryStream is disposed at the end of the using block.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.StreamSource = ms;
                        bmp.EndInit();
                        bmp.Freeze();
                        var img = new System.Windows.Controls.Image
                        {
                            Source = bmp,
                            Height = 64,
                            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                            Stretch = System.Windows.Media.Stretch.Uniform
                        };
                        var imgBlock = new BlockUIContainer(img);
                        imgBlock.Margin = new Thickness(0, 0, 0, 6);
                        fd.Blocks.Add(imgBlock);
                    }
                }
            }
            catch { /* logo okunamazsa pas gec, fis logo'suz cikar */ }

            // The company name is always printed, while the branch line is added only when it has
            // visible text.
            fd.Blocks.Add(new Paragraph(new Run(companyName))
            {
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0)
            });
            if (!string.IsNullOrWhiteSpace(branchName))
                fd.Blocks.Add(new Paragraph(new Run(branchName))
                {
                    FontSize = 11,
                    Foreground = Brushes.Gray,
                    Margin = new Thickness(0, 0, 0, 6)
                });
            fd.Blocks.Add(new Paragraph(new Run(doc.DocTypeText))
            {
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 8)
            });

            var infoRows = new List<(string k, string v)>();
            // Null values become empty strings, so a mandatory row still appears with a blank
            // value. The first three rows are always added; the rest are added only when their
            // source has a value.
            void add(string k, string? v) => infoRows.Add((k, v ?? ""));
            add("Fiş No", doc.FisNo);
            add("Belge No", doc.BelgeNo);
            add("Tarih", doc.DateText);
            if (doc.BelgeTarihi.HasValue) add("Belge Tarihi", doc.BelgeTarihi.Value.ToString("dd.MM.yyyy"));
            if (!string.IsNullOrEmpty(doc.CustomerName)) add("Cari", doc.CustomerName);
            if (!string.IsNullOrEmpty(doc.ProjectCode)) add("Proje", doc.ProjectCode);
            if (doc.UsdRate.HasValue) add("USD Kuru", doc.UsdRate.Value.ToString("N4"));
            if (doc.EurRate.HasValue) add("EUR Kuru", doc.EurRate.Value.ToString("N4"));

            var info = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 10) };
            info.Columns.Add(new TableColumn { Width = new GridLength(110) });
            info.Columns.Add(new TableColumn { Width = new GridLength(220) });
            var ig = new TableRowGroup();
            foreach (var (k, v) in infoRows)
            {
                var tr = new TableRow();
                tr.Cells.Add(Cell(k, bold: true));
                tr.Cells.Add(Cell(v));
                ig.Rows.Add(tr);
            }
            info.RowGroups.Add(ig);
            fd.Blocks.Add(info);

            var t = new Table { CellSpacing = 0 };
            // These nine widths match the nine headers below in order, so changing one list
            // without the other shifts every column.
            foreach (var w in new double[] { 28, 220, 55, 70, 55, 50, 80, 70, 85 })
                t.Columns.Add(new TableColumn { Width = new GridLength(w) });
            var hg = new TableRowGroup();
            var hr = new TableRow { Background = new SolidColorBrush(Color.FromRgb(0xEC, 0xE1, 0xF5)) };
            // Every header except "#" and "Ürün" is right-aligned so that it sits above its
            // right-aligned numbers.
            foreach (var h in new[] { "#", "Ürün", "Miktar", "Fiyat", "İsk%", "KDV%", "Matrah", "KDV", "Toplam" })
                hr.Cells.Add(Cell(h, bold: true, right: h is "Miktar" or "Matrah" or "Toplam" or "Fiyat" or "İsk%" or "KDV%" or "KDV"));
            hg.Rows.Add(hr);
            t.RowGroups.Add(hg);
            var g = new TableRowGroup();
            foreach (var l in lines)
            {
                var row = new TableRow();
                row.Cells.Add(Cell(l.LineNo.ToString()));
                row.Cells.Add(Cell(l.ProductName ?? l.ProductId.ToString()));
                // "0.##" drops trailing zeros, so 2.50 prints as 2.5 and 3 prints as 3.
                row.Cells.Add(Cell(l.Qty.ToString("0.##"), right: true));
                row.Cells.Add(Cell(l.UnitPrice.ToString("N2"), right: true));
                // The percent is derived from amounts. A discount of 15 on a gross of 150 gives 15
                // / 150 * 100 = 10, printed as "10". The cell stays blank when there is no
                // discount or the gross is zero, which also avoids a division by zero.
                row.Cells.Add(Cell(l.DiscountAmount > 0
                    ? (l.LineGross > 0 ? (l.DiscountAmount / l.LineGross * 100m).ToString("0.#") : "") : "",
                    right: true));
                row.Cells.Add(Cell(l.TaxRate.ToString("0.#"), right: true));
                row.Cells.Add(Cell(l.LineNet.ToString("N2"), right: true));
                row.Cells.Add(Cell(l.LineTax.ToString("N2"), right: true));
                row.Cells.Add(Cell(l.LineTotal.ToString("N2"), right: true));
                g.Rows.Add(row);
            }
            t.RowGroups.Add(g);
            fd.Blocks.Add(t);

            var total = new Paragraph { Margin = new Thickness(0, 12, 0, 0), TextAlignment = TextAlignment.Right };
            // The newline ends the first Run, so the grand total appears on its own larger, bold
            // line within the same right-aligned paragraph.
            total.Inlines.Add(new Run($"Matrah: {doc.SubTotal:N2}    İskonto: {doc.DiscountTotal:N2}    KDV: {doc.TaxTotal:N2}\n"));
            total.Inlines.Add(new Run($"GENEL TOPLAM: {doc.GrandTotal:N2}") { FontSize = 14, FontWeight = FontWeights.Bold });
            fd.Blocks.Add(total);

            if (!string.IsNullOrWhiteSpace(doc.Note))
                fd.Blocks.Add(new Paragraph(new Run("Not: " + doc.Note))
                {
                    FontSize = 10,
                    Foreground = Brushes.Gray,
                    Margin = new Thickness(0, 14, 0, 0)
                });

            return fd;
        }

        private static TableCell Cell(string text, bool bold = false, bool right = false)
        {
            // Only a thin bottom border is drawn, so rows are separated by lines and columns are
            // not.
            var p = new Paragraph(new Run(text))
            {
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                TextAlignment = right ? TextAlignment.Right : TextAlignment.Left
            };
            return new TableCell(p)
            {
                Padding = new Thickness(4, 2, 4, 2),
                BorderBrush = Brushes.Gainsboro,
                BorderThickness = new Thickness(0, 0, 0, 0.5)
            };
        }
    }
}
