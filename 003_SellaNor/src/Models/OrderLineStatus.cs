/*
 * Line states with explicit values; Hazirlaniyor is 5, declared after Iptal at 4.
 */
namespace SellaNor.Models;

public enum OrderLineStatus
{
    Beklemede = 0,
    MutfagaGonderildi = 1,
    Hazir = 2,
    Teslim = 3,
    Iptal = 4,
    Hazirlaniyor = 5
}
