/*
 * Payment kinds with explicit values 0 to 11, so stored numbers stay fixed if members are
 * reordered.
 */
namespace SellaNor.Models;

public enum PaymentKind
{
    Nakit = 0,
    KrediKarti = 1,
    YemekCeki = 2,
    AcikHesap = 3,
    BankaKarti = 4,
    Temassiz = 5,
    QrOdeme = 6,
    MobilOdeme = 7,
    HavaleEft = 8,
    OnlineOdeme = 9,
    HediyeCeki = 10,
    PuanSadakat = 11
}
