namespace SellaNor.Models;

/// <summary>Kampanya: tarih aralığı, gün maskesi, günlük saat aralığı ve şube kapsamı ile geçerlidir.</summary>
public class Campaign
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public CampaignType Type { get; set; }
    public decimal Value { get; set; }
    public int? TargetCategoryId { get; set; }
    public string? TargetCategoryName { get; set; }
    public int? TargetProductId { get; set; }
    public string? TargetProductName { get; set; }
    public decimal MinAmount { get; set; }
    public decimal BuyQty { get; set; }
    public decimal PayQty { get; set; }
    public DateTime StartDateTime { get; set; }
    public DateTime EndDateTime { get; set; }
    /// <summary>Gün maskesi: Pazartesi 1, Salı 2, ... Pazar 64; 0 her gün demektir.</summary>
    public int DaysOfWeek { get; set; }
    /// <summary>Günlük başlangıç, gece yarısından itibaren dakika (570 = 09:30).</summary>
    public int? DailyStartMin { get; set; }
    /// <summary>
    /// Minutes from midnight, like DailyStartMin; either bound may be null on its own.
    /// </summary>
    public int? DailyEndMin { get; set; }
    public bool AllBranches { get; set; }
    public List<int> BranchIds { get; set; } = new();
    public bool Stackable { get; set; }
    public bool IsMandatory { get; set; }
    public List<CampaignCondition> Conditions { get; set; } = new();
    public List<CampaignGift> Gifts { get; set; } = new();
    public bool IsActive { get; set; }
    public bool IsDeleted { get; set; }

    /// <summary>
    /// True when the campaign is active, not deleted, <paramref name="now"/> is inside the date
    /// range, on an allowed weekday and inside the daily window, and the branch is covered. A daily
    /// window whose end is before its start runs past midnight (22:00-02:00).
    /// </summary>
    public bool IsValidNow(int branchId, DateTime now)
    {
        // An inactive or deleted campaign never applies, whatever its dates.
        if (!IsActive || IsDeleted) return false;
        // Both date bounds are inclusive and are compared as given, with no time-zone conversion.
        if (now < StartDateTime || now > EndDateTime) return false;
        // Monday is bit 0, so DayOfWeek (Sunday = 0) is shifted by six days.
        int dayBit = 1 << (((int)now.DayOfWeek + 6) % 7);
        // A mask of 0 means every day. Otherwise the weekday's bit must be set, e.g. 96 (32 + 64)
        // allows only Saturday and Sunday.
        if (DaysOfWeek != 0 && (DaysOfWeek & dayBit) == 0) return false;
        // Seconds are dropped, so an end of 1439 covers everything up to 23:59:59.
        int minute = now.Hour * 60 + now.Minute;
        // With only one bound set, the window is open on the other side.
        if (DailyStartMin.HasValue && DailyEndMin.HasValue)
        {
            // For a wrapping window, 1320-120 (22:00-02:00) matches 1380 (23:00) and 60 (01:00)
            // but not 720 (12:00). Equal bounds give a one-minute window.
            bool inWindow = DailyStartMin.Value <= DailyEndMin.Value
                ? minute >= DailyStartMin.Value && minute <= DailyEndMin.Value
                : minute >= DailyStartMin.Value || minute <= DailyEndMin.Value;
            if (!inWindow) return false;
        }
        else if (DailyStartMin.HasValue && minute < DailyStartMin.Value) return false;
        else if (DailyEndMin.HasValue && minute > DailyEndMin.Value) return false;
        // BranchIds is ignored when AllBranches is set.
        return AllBranches || BranchIds.Contains(branchId);
    }

    /// <summary>Short value label, e.g. "%10", "₺50,00", "3 al 2 öde".</summary>
    public string ValueText => Type switch
    {
        CampaignType.TumSiparisYuzde => $"%{Value:0.##}",
        CampaignType.TumSiparisTutar => $"₺{Value:N2}",
        CampaignType.KategoriYuzde => $"%{Value:0.##} · {TargetCategoryName ?? "kategori"}",
        CampaignType.UrunYuzde => $"%{Value:0.##} · {TargetProductName ?? "ürün"}",
        CampaignType.MinTutarYuzde => $"₺{MinAmount:N2} üzeri %{Value:0.##}",
        CampaignType.MinTutarTutar => $"₺{MinAmount:N2} üzeri ₺{Value:N2}",
        CampaignType.XAlYOde => $"{BuyQty:0.##} al {PayQty:0.##} öde",
        CampaignType.Hediye => "Hediye ürün",
        _ => Type.ToTr()
    };

    /// <summary>One-paragraph summary of what the campaign does and when it applies.</summary>
    public string Summary
    {
        get
        {
            // The summary reads in this order: what the campaign gives, dates, days, hours,
            // branches, then flags.
            var parts = new List<string>();
            parts.Add(Type switch
            {
                CampaignType.TumSiparisYuzde => $"Tüm siparişe %{Value:0.##} indirim",
                CampaignType.TumSiparisTutar => $"Tüm siparişe ₺{Value:N2} indirim",
                CampaignType.KategoriYuzde => $"{TargetCategoryName ?? "Seçilen kategori"} ürünlerine %{Value:0.##} indirim",
                CampaignType.UrunYuzde => $"{TargetProductName ?? "Seçilen ürün"} için %{Value:0.##} indirim",
                CampaignType.MinTutarYuzde => $"Sepet ₺{MinAmount:N2} ve üzeriyse %{Value:0.##} indirim",
                CampaignType.MinTutarTutar => $"Sepet ₺{MinAmount:N2} ve üzeriyse ₺{Value:N2} indirim",
                CampaignType.XAlYOde => $"{TargetProductName ?? "Seçilen ürün"}: {BuyQty:0.##} al {PayQty:0.##} öde",
                CampaignType.Hediye => GiftText(),
                _ => Type.ToTr()
            });
            parts.Add($"{StartDateTime:dd.MM.yyyy HH:mm} - {EndDateTime:dd.MM.yyyy HH:mm}");
            parts.Add(DaysText());
            // A missing bound shows as 00:00 or 23:59. When both are missing, the hours part is
            // left out.
            if (DailyStartMin.HasValue || DailyEndMin.HasValue)
                parts.Add($"Saat {MinText(DailyStartMin) ?? "00:00"}-{MinText(DailyEndMin) ?? "23:59"}");
            // Only the number of branches is shown, not their names.
            parts.Add(AllBranches ? "Tüm şubeler" : $"{BranchIds.Count} şube");
            if (Stackable) parts.Add("Diğer kampanyalarla birleşebilir");
            if (IsMandatory) parts.Add("Otomatik uygulanır");
            return string.Join(" · ", parts);
        }
    }

    /// <summary>Explanation of a campaign type for the editor.</summary>
    public static string TypeDescription(CampaignType type) => type switch
    {
        CampaignType.TumSiparisYuzde => "Adisyonun tamamına yüzde indirim; satırlara tutarlarıyla orantılı dağıtılır.",
        CampaignType.TumSiparisTutar => "Adisyonun tamamından tek seferlik tutar indirimi.",
        CampaignType.KategoriYuzde => "Yalnızca seçilen kategorideki ürün satırlarına yüzde indirim.",
        CampaignType.UrunYuzde => "Yalnızca seçilen ürünün satırlarına yüzde indirim.",
        CampaignType.MinTutarYuzde => "Adisyon en az tutarı aşarsa tamamına yüzde indirim.",
        CampaignType.MinTutarTutar => "Adisyon en az tutarı aşarsa tek seferlik tutar indirimi.",
        CampaignType.XAlYOde => "Seçilen üründen X adet alana yalnız Y adedi ücretlendirilir.",
        CampaignType.Hediye => "Koşuldaki ürünler alınınca hediye ürünler ikram olarak eklenir.",
        _ => ""
    };

    /// <summary>
    /// Example: a condition of 2 × Burger and a gift of 1 × Cola give "2 × Burger alana 1 × Cola
    /// hediye". With no gifts, the gift part becomes "Hediye ürün".
    /// </summary>
    private string GiftText()
    {
        var cond = string.Join(", ", Conditions.Select(c => $"{c.MinQty:0.##} × {c.ProductName ?? "ürün"}"));
        var gift = string.Join(", ", Gifts.Select(g => $"{g.Qty:0.##} × {g.ProductName ?? "ürün"}"));
        var text = (cond.Length > 0 ? cond + " alana " : "") + (gift.Length > 0 ? gift + " hediye" : "Hediye ürün");
        // A minimum basket amount is appended only when it is positive.
        return MinAmount > 0 ? text + $" (sepet en az ₺{MinAmount:N2})" : text;
    }

    private string DaysText()
    {
        // A mask of 0 and a mask with all seven bits set (127) both read "Her gün".
        if (DaysOfWeek == 0 || (DaysOfWeek & 127) == 127) return "Her gün";
        var names = new[] { "Pzt", "Sal", "Çar", "Per", "Cum", "Cmt", "Paz" };
        // Only bits 0-6 are read; higher bits are ignored.
        return string.Join(", ", names.Where((_, i) => (DaysOfWeek & (1 << i)) != 0));
    }

    /// <summary>
    /// Example: 570 gives "09:30" and 1439 gives "23:59".
    /// </summary>
    private static string? MinText(int? min) => min == null ? null : $"{min.Value / 60:00}:{min.Value % 60:00}";
}
