/*
 * A service request raised from a kiosk in a branch. It can tie to a table, zone and order, and
 * carries a type, status, note, creation time and optional completion time. Two computed
 * properties give a Turkish label for the type and an elapsed-time text.
 */
namespace SellaNor.Models;

public class ServiceRequest
{
    public int Id { get; set; }
    public int BranchId { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public int KioskNo { get; set; }
    public string? Note { get; set; }
    public int? OrderId { get; set; }
    public ServiceRequestStatus Status { get; set; }
    public string? TableCode { get; set; }
    public int? TableId { get; set; }
    public ServiceRequestType Type { get; set; }
    public int? ZoneId { get; set; }
    public string? ZoneName { get; set; }
    /// <summary>
    /// Any type not listed here, including new enum values, falls back to "Diğer".
    /// </summary>
    public string TypeText => Type switch
    {
        ServiceRequestType.CagriGarson => "Garson Çağrısı",
        ServiceRequestType.MasaTemizlik => "Masa Temizliği",
        ServiceRequestType.Hesap => "Hesap İsteği",
        _ => "Diğer"
    };
    /// <summary>
    /// Recomputed on every read from CreatedAt through ElapsedFormat.Text.
    /// </summary>
    public string ElapsedText => ElapsedFormat.Text(CreatedAt);
}
