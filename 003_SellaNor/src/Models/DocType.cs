/*
 * Document kinds numbered 10 to 21, each equal to the same-named CodeSeriesType value.
 */
namespace SellaNor.Models;

public enum DocType
{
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
