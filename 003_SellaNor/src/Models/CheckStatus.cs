/*
 * Six check status values, implicitly numbered 0 to 5 in declared order.
 */
namespace SellaNor.Models;

public enum CheckStatus
{
    Portfoyde,
    Tahsilde,
    Tahsil,
    Ciro,
    Karsiliksiz,
    Odendi
}
