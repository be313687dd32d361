/*
 * Numbering series kinds; Product is 1 and Customer 2, leaving 3 to 9 unused.
 */
namespace SellaNor.Models;

public enum CodeSeriesType
{
    Product = 1,
    Customer = 2,
    /// <summary>
    /// Values 10 to 21 equal the DocType members of the same names.
    /// </summary>
    AlisSiparis = 10,
    SatisSiparis = 11,
    AlisIrsaliye = 12,
    SatisIrsaliye = 13,
    AlisFatura = 14,
    SatisFatura = 15,
    AlisIadeFatura = 16,
    SatisIadeFatura = 17,
    DepoTransfer = 18,
    Sayim = 19,
    Fire = 20,
    Gider = 21
}
