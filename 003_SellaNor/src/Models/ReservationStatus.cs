/*
 * Six reservation states, numbered 0 to 5; Gelmedi is 5.
 */
namespace SellaNor.Models;

public enum ReservationStatus
{
    Beklemede,
    Onaylandi,
    Geldi,
    Tamamlandi,
    Iptal,
    Gelmedi
}
