/*
 * VAT kinds valued 1 to 3; no member has the default zero.
 */
namespace SellaNor.Models;

public enum VatType
{
    Alis = 1,
    Satis = 2,
    Iade = 3
}
