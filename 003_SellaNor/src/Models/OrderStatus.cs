/*
 * Three order states, numbered 0 to 2; Acik is the default zero.
 */
namespace SellaNor.Models;

public enum OrderStatus
{
    Acik,
    Kapandi,
    Iptal
}
