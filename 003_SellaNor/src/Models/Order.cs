/*
 * An order header covering table service and delivery: status, type and platform, customer, tables
 * and zone, courier and delivery contact, discount and total, open and close times. Display texts
 * turn status, platform and delivery status into Turkish labels, falling back to the enum name for
 * any unlisted status.
 */
namespace SellaNor.Models;

public class Order
{
    public int Id { get; set; }
    public string? AllergyNote { get; set; }
    public int BranchId { get; set; }
    public DateTime? ClosedAt { get; set; }
    public string Code { get; set; } = "";
    public int? CourierId { get; set; }
    public string? CourierName { get; set; }
    public int CoverCount { get; set; }
    public int CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public string? DeliveryAddress { get; set; }
    public string? DeliveryName { get; set; }
    public string? DeliveryPhone { get; set; }
    public DeliveryStatus DeliveryStatus { get; set; }
    public decimal DiscountAmount { get; set; }
    public bool IsVip { get; set; }
    public string? Note { get; set; }
    public DateTime OpenedAt { get; set; }
    public OrderType OrderType { get; set; }
    public DeliveryPlatform Platform { get; set; }
    public bool Priority { get; set; }
    public int? ReservationId { get; set; }
    public OrderStatus Status { get; set; }
    public string? TableCodes { get; set; }
    public List<int> TableIds { get; set; } = new();
    public decimal Total { get; set; }
    public int ZoneId { get; set; }
    public string? ZoneName { get; set; }
    public string StatusText => Status switch
    {
        OrderStatus.Acik => "Açık",
        OrderStatus.Kapandi => "Kapandı",
        OrderStatus.Iptal => "İptal",
        _ => Status.ToString()
    };
    public string PlatformText => Platform.ToTr();
    public string DeliveryStatusText => DeliveryStatus switch
    {
        DeliveryStatus.Alindi => "Alındı",
        DeliveryStatus.Hazirlaniyor => "Hazırlanıyor",
        DeliveryStatus.YolaCikti => "Yola Çıktı",
        DeliveryStatus.TeslimEdildi => "Teslim Edildi",
        DeliveryStatus.Iptal => "İptal",
        _ => DeliveryStatus.ToString()
    };
    /// <summary>
    /// Puts the ₺ sign before the number, while GiftCard puts the currency after it; N2 gives two
    /// decimals with group separators, so 1234.5 reads ₺1,234.50 under an English culture.
    /// </summary>
    public string TotalText => $"₺{Total:N2}";
}
