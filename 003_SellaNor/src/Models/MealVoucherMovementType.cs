/*
 * Four meal voucher movement kinds, implicitly numbered 0 to 3.
 */
namespace SellaNor.Models;

public enum MealVoucherMovementType
{
    Tahsilat,
    Iade,
    Giris,
    Cikis
}
