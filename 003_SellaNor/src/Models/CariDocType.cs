namespace SellaNor.Models;

// Cari hesap ekstresini oluşturan belge türleri.
public enum CariDocType
{
    /// <summary>
    /// Numbers follow declaration order because no values are explicit; add new types at the end.
    /// </summary>
    Acilis,
    SatisFaturasi,
    AlisFaturasi,
    SatisIadeFaturasi,
    AlisIadeFaturasi,
    Tahsilat,
    Odeme,
    Cek,
    Senet,
    Manuel
}
