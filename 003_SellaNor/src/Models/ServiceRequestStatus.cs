/*
 * Two service request states: Bekliyor is 0 and Tamamlandi is 1.
 */
namespace SellaNor.Models;

public enum ServiceRequestStatus
{
    Bekliyor,
    Tamamlandi
}
