/*
 * Document states with explicit values; Iptal is 9, so 4 to 8 are unused.
 */
namespace SellaNor.Models;

public enum DocStatus
{
    Taslak = 0,
    Onaylandi = 1,
    KismenKapandi = 2,
    Kapandi = 3,
    Iptal = 9
}
