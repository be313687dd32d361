/*
 * Leave kinds with explicit values; Diger is 9, so 4 to 8 are unused.
 */
namespace SellaNor.Models;

public enum LeaveType
{
    Yillik = 0,
    Ucretsiz = 1,
    Hastalik = 2,
    Mazeret = 3,
    Diger = 9
}
