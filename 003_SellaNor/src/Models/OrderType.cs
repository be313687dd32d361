/*
 * Four order kinds, implicitly numbered 0 to 3 in declared order.
 */
namespace SellaNor.Models;

public enum OrderType
{
    MasaServis,
    Paket,
    TakeAway,
    Kiosk
}
