/*
 * Three gift card movement kinds, implicitly numbered 0 to 2.
 */
namespace SellaNor.Models;

public enum GiftCardMovementType
{
    Yukleme,
    Kullanim,
    Iptal
}
