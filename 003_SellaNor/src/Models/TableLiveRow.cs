namespace SellaNor.Models;

/// <summary>Masanın anlık durumu: Dolu, Rezerve ya da Boş.</summary>
public class TableLiveRow
{
    public string TableCode { get; set; } = "";
    public string TableName { get; set; } = "";
    public string ZoneName { get; set; } = "";
    public string BranchName { get; set; } = "";
    public int Seats { get; set; }
    public string State { get; set; } = "";
    public string? OrderCode { get; set; }
    /// <summary>Açık adisyonun açılış zamanı (yerel saat).</summary>
    public DateTime? OpenedAt { get; set; }
    public int Covers { get; set; }
    public decimal Total { get; set; }
    public string? WaiterName { get; set; }
    public string? Info { get; set; }

    public string OpenedText => OpenedAt?.ToString("HH:mm") ?? "";

    /// <summary>Açılıştan bu yana geçen süre, örn. "1 sa 05 dk" ya da "45 dk".</summary>
    public string DurationText
    {
        get
        {
            if (OpenedAt == null) return "";
            var span = DateTime.Now - OpenedAt.Value;
            if (span < TimeSpan.Zero) span = TimeSpan.Zero;
            int hours = (int)span.TotalHours;
            return hours > 0 ? $"{hours} sa {span.Minutes:00} dk" : $"{span.Minutes} dk";
        }
    }
}
