namespace SellaNor.Models;

/// <summary>Patron paneli: ciro, ödeme dağılımı, şube karşılaştırma, trendler ve sıralamalar.</summary>
public class BossDashboard
{
    public decimal Revenue { get; set; }
    public int FisCount { get; set; }
    /// <summary>
    /// Stored as given; it is not derived here from Revenue and FisCount.
    /// </summary>
    public decimal AvgTicket { get; set; }
    public decimal Discount { get; set; }
    public decimal RefundTotal { get; set; }
    public int CancelCount { get; set; }
    public int OpenTables { get; set; }
    /// <summary>
    /// Nakit, Kart and Diger split revenue by payment type.
    /// </summary>
    public decimal Nakit { get; set; }
    public decimal Kart { get; set; }
    public decimal Diger { get; set; }
    /// <summary>
    /// Lists start empty so views can bind to them before any data is loaded.
    /// </summary>
    public List<BranchStat> Branches { get; set; } = new();
    public List<TrendPoint> Hourly { get; set; } = new();
    public List<TrendPoint> Daily { get; set; } = new();
    public List<RankRow> TopProducts { get; set; } = new();
    public List<RankRow> TopTables { get; set; } = new();
    public List<RankRow> TopZones { get; set; } = new();
    public List<RankRow> Cancelled { get; set; } = new();
    public List<RankRow> Refunded { get; set; } = new();
    public List<RankRow> Waiters { get; set; } = new();
    public List<RankRow> Cashiers { get; set; } = new();
    public List<RankRow> CampaignSales { get; set; } = new();
    public List<Campaign> ActiveCampaigns { get; set; } = new();

    /// <summary>
    /// Text properties use ₺ and N2 in the current culture, e.g. 1234.5 gives "₺1.234,50" under
    /// tr-TR.
    /// </summary>
    public string RevenueText => $"₺{Revenue:N2}";
    public string AvgText => $"₺{AvgTicket:N2}";
    public string DiscountText => $"₺{Discount:N2}";
    public string RefundText => $"₺{RefundTotal:N2}";
    public string NakitText => $"₺{Nakit:N2}";
    public string KartText => $"₺{Kart:N2}";
    public string DigerText => $"₺{Diger:N2}";
}

/// <summary>Şube karşılaştırma satırı.</summary>
public class BranchStat
{
    public int BranchId { get; set; }
    public string Name { get; set; } = "";
    public decimal Revenue { get; set; }
    public int FisCount { get; set; }
    public int OpenTables { get; set; }
}

/// <summary>Sıralama satırı; BarWidth en büyük satıra göre yüzde (0-100).</summary>
public class RankRow
{
    public string Name { get; set; } = "";
    public decimal Amount { get; set; }
    public int Count { get; set; }
    public string Color { get; set; } = "";
    /// <summary>
    /// Relative to the largest row, e.g. amounts 200 and 50 give 100 and 25.
    /// </summary>
    public double BarWidth { get; set; }
}

/// <summary>Saatlik/günlük trend noktası; BarWidth en yüksek noktaya göre yüzde (0-100).</summary>
public class TrendPoint
{
    public string Label { get; set; } = "";
    public decimal Value { get; set; }
    public int Count { get; set; }
    /// <summary>
    /// Relative to the highest point, e.g. 80 and 20 give 100 and 25.
    /// </summary>
    public double BarWidth { get; set; }
}
