namespace SellaNor.Models;

/// <summary>
/// Only the two sepet-based amount types are documented as one-off amounts rather than percentages,
/// and the values are pinned explicitly.
/// </summary>
public enum CampaignType
{
    TumSiparisYuzde = 0,   // ürüne göre ayrılmaz, satır toplamlarına orantılı dağıtılır
    TumSiparisTutar = 1,   // ürüne göre ayrılmaz, tek seferlik tutar indirimi (sepet bazlı)
    KategoriYuzde = 2,     // yalnızca belirli kategorilerdeki satırlar
    UrunYuzde = 3,         // yalnızca belirli ürünlerdeki satırlar
    MinTutarYuzde = 4,     // eşik aşılırsa genel yüzde
    MinTutarTutar = 5,     // eşik aşılırsa tek seferlik tutar indirimi (sepet bazlı)
    /// <summary>
    /// XAlYOde and Hediye have no per-line comment, so their allocation rule is not stated here.
    /// </summary>
    XAlYOde = 6,
    Hediye = 7,
}
