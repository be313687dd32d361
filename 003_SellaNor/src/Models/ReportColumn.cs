namespace SellaNor.Models;

/// <summary>Rapor kolonu: başlık, genişlik, sayısal (sağa yaslı) mı, biçim.</summary>
public class ReportColumn
{
    public ReportColumn(string header, double width, bool right = false, string? format = null)
    {
        Header = header;
        Width = width;
        Numeric = right;
        Format = format;
    }

    public string Header { get; set; } = "";
    public double Width { get; set; }
    public bool Numeric { get; set; }
    public string? Format { get; set; }

    /// <summary>Sayısal kolonlarda biçim verilmemişse N2.</summary>
    public string Effective => string.IsNullOrEmpty(Format) ? "N2" : Format;
}
