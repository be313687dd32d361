/*
 * One order line as the kitchen display shows it, carrying order, table, waiter, station, product
 * and child-item details. Derived flags sort the line by order channel and mark it as late or
 * ready, using the minutes since SentAt that ElapsedFormat computes.
 */
namespace SellaNor.Models;

public class KdsLine
{
    public string? AllergyNote { get; set; }
    public List<KdsChild> Children { get; set; } = new();
    public int CoverCount { get; set; }
    public bool IsSpicy { get; set; }
    public bool IsVip { get; set; }
    public string? KitchenNote { get; set; }
    public int LineId { get; set; }
    public OrderLineStatus LineStatus { get; set; }
    public string OrderCode { get; set; } = "";
    public int OrderId { get; set; }
    public string? OrderNote { get; set; }
    public OrderType OrderType { get; set; }
    public DeliveryPlatform Platform { get; set; }
    public int PrintCount { get; set; }
    public bool Priority { get; set; }
    public string? ProductName { get; set; }
    public decimal Qty { get; set; }
    public int? ReyonId { get; set; }
    public string? ReyonName { get; set; }
    public int SeatNo { get; set; }
    public DateTime? SentAt { get; set; }
    public StationType StationType { get; set; }
    public string? TableCodes { get; set; }
    public string? WaiterName { get; set; }
    public string? ZoneName { get; set; }

    /// <summary>Minutes since the line was sent to the kitchen at or past which an open line is late.</summary>
    public const int CriticalMinutes = 20;

    /// <summary>
    /// Both elapsed values come from ElapsedFormat applied to SentAt. IsCritical compares these
    /// minutes with CriticalMinutes: a Hazirlaniyor line sent 20 minutes ago is critical, one sent
    /// 19 minutes ago is not, and a Hazir line never is.
    /// </summary>
    public int ElapsedMinutes => ElapsedFormat.Minutes(SentAt);
    public string ElapsedText => ElapsedFormat.Text(SentAt);
    /// <summary>Still waiting or being prepared, and sent CriticalMinutes or more ago.</summary>
    public bool IsCritical => (LineStatus == OrderLineStatus.MutfagaGonderildi || LineStatus == OrderLineStatus.Hazirlaniyor)
                              && ElapsedMinutes >= CriticalMinutes;
    /// <summary>Ready and waiting at the pass to be served.</summary>
    public bool IsCooling => LineStatus == OrderLineStatus.Hazir;
    public bool HasAllergy => !string.IsNullOrWhiteSpace(AllergyNote);
    public bool HasNote => !string.IsNullOrWhiteSpace(KitchenNote);
    /// <summary>
    /// Only package orders from the four listed platforms count as online; a package order with any
    /// other platform stays a plain package.
    /// </summary>
    public bool IsOnline => OrderType == OrderType.Paket
                            && Platform is DeliveryPlatform.Trendyol or DeliveryPlatform.Getir or DeliveryPlatform.YemekSepeti or DeliveryPlatform.Migros;
    public bool IsKiosk => OrderType == OrderType.Kiosk;
    public bool IsPackage => OrderType == OrderType.Paket;
    public bool IsTakeaway => OrderType == OrderType.TakeAway;
    /// <summary>
    /// Package, takeaway, kiosk or any other type that is not table service counts as non-table.
    /// </summary>
    public bool IsNonTable => OrderType != OrderType.MasaServis;
    /// <summary>
    /// Online orders show the platform's Turkish name; otherwise the order type is named, and table
    /// service or any unlisted type falls back to Masa.
    /// </summary>
    public string TypeLabel => IsOnline ? Platform.ToTr()
        : OrderType switch
        {
            OrderType.Paket => "Paket",
            OrderType.TakeAway => "Gel-Al",
            OrderType.Kiosk => "Kiosk",
            _ => "Masa"
        };
    /// <summary>
    /// 0.## shows up to two decimals and drops trailing zeros, so 1.50 becomes 1.5x.
    /// </summary>
    public string QtyText => $"{Qty:0.##}x";
    /// <summary>Same as Qty (the KDS ticket template binds Quantity).</summary>
    public decimal Quantity => Qty;
    public string StatusText => LineStatus.ToTr();
}
