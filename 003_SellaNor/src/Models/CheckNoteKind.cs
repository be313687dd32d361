namespace SellaNor.Models;

// Evrak ekranında Çek ve Senet satırı — ikisi aynı Check modeli/tablosunun farklı kullanımı;
// burada ne olduğunu işaretler, gerçek ödeme/iade kaydı yine CheckStatus üzerinden gider.
public enum CheckNoteKind
{
    /// <summary>
    /// Values are implicit; Cek is 0 and Senet is 1 by declaration order.
    /// </summary>
    Cek,
    Senet
}
