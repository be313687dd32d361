namespace SellaNor.Models;

/// <summary>Bir kiosk/şubenin ödeme tipine göre tahsilat toplamları.</summary>
public class KioskMoneySnapshot
{
    /// <summary>Son Z alım zamanı (UTC); hiç Z yoksa null.</summary>
    public DateTime? LastZAt { get; set; }
    public decimal Nakit { get; set; }
    public decimal KrediKarti { get; set; }
    public decimal YemekCeki { get; set; }
    public decimal Havale { get; set; }
    public decimal HediyeCeki { get; set; }
    public decimal PuanSadakat { get; set; }
    public decimal AcikHesap { get; set; }
    public int FisCount { get; set; }

    /// <summary>All payment kinds, open account included.</summary>
    public decimal Total => Nakit + KrediKarti + YemekCeki + Havale + HediyeCeki + PuanSadakat + AcikHesap;
    /// <summary>Money actually collected: the total without open account (cari).</summary>
    public decimal Tahsilat => Total - AcikHesap;
}
