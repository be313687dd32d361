/*
 * Three gift card states, implicitly numbered 0 to 2 in declared order.
 */
namespace SellaNor.Models;

public enum GiftCardStatus
{
    Aktif,
    Bitti,
    Iptal
}
