/*
 * Four service request kinds, numbered 0 to 3, with Diger last.
 */
namespace SellaNor.Models;

public enum ServiceRequestType
{
    CagriGarson,
    MasaTemizlik,
    Hesap,
    Diger
}
