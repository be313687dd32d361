namespace SellaNor.Models;

public enum TrackingType
{
    /// <summary>
    /// Yok is 0, so an unset tracking type means no stock tracking.
    /// </summary>
    Yok,        // Stok takibi yok — hizmet/mutfak ürünü
    Parti,      // PartiNo + SKT
    PartiLot,   // PartiNo + Lot + SKT
    Seri,       // Seri no
    RenkBeden   // Renk + Beden — Giyim/Ayakkabı
}
