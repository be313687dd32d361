/*
 * Three account kinds, implicitly numbered 0 to 2 in declared order.
 */
namespace SellaNor.Models;

public enum CustomerType
{
    Musteri,
    Tedarikci,
    Her
}
