/*
 * Two price kinds valued 1 and 2; no member has the default zero.
 */
namespace SellaNor.Models;

public enum PriceType
{
    Alis = 1,
    Satis = 2
}
