namespace SellaNor.Models;

/// <summary>X/Z raporunda bir KDV oranının matrah ve vergi toplamı.</summary>
public class ReportKdv
{
    public decimal Rate { get; set; }
    public decimal Matrah { get; set; }
    public decimal Tax { get; set; }

    public override string ToString() => $"%{Rate:0.##} · Matrah {Matrah:N2} · KDV {Tax:N2}";
}
