/*
 * Six voucher kinds, pairing cash and bank entries and exits with card collection and card
 * payment.
 */
namespace SellaNor.Views
{
    /// <summary>Kasa/banka/kart dekontunun türü.</summary>
    public enum DekontKind
    {
        KasaGiris,
        KasaCikis,
        BankaGiris,
        BankaCikis,
        KartTahsilat,
        KartOdeme
    }
}
