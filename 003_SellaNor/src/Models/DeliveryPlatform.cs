/*
 * Seven delivery sources, numbered 0 to 6, with Diger last.
 */
namespace SellaNor.Models;

public enum DeliveryPlatform
{
    Telefon,
    GelAl,
    Trendyol,
    Getir,
    YemekSepeti,
    Migros,
    Diger
}
