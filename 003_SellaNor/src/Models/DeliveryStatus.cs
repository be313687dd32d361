/*
 * Five delivery states, implicitly numbered 0 to 4; Iptal is 4.
 */
namespace SellaNor.Models;

public enum DeliveryStatus
{
    Alindi,
    Hazirlaniyor,
    YolaCikti,
    TeslimEdildi,
    Iptal
}
