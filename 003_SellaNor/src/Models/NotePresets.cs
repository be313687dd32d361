/*
 * Fixed lists of ready-made note texts, general and allergy, shown as Turkish strings.
 */
namespace SellaNor.Models;

/// <summary>Sipariş notu ekranlarında hazır seçilebilen not metinleri.</summary>
public static class NotePresets
{
    public static string[] General { get; } =
    {
        "Az pişmiş", "Orta pişmiş", "İyi pişmiş", "Sossuz", "Soğansız", "Acısız", "Acılı",
        "Az tuzlu", "Buzsuz", "Ayrı tabakta", "Paket"
    };

    /// <summary>
    /// Allergy presets are kept apart from the general ones, matching the separate allergy note
    /// fields on orders and kitchen lines.
    /// </summary>
    public static string[] Allergy { get; } =
    {
        "Fıstık alerjisi", "Kuruyemiş alerjisi", "Gluten", "Laktoz", "Yumurta", "Deniz ürünleri",
        "Susam", "Soya"
    };
}
