/*
 * Per-branch settings for one delivery platform: a store id, two key fields and an enabled flag.
 */
namespace SellaNor.Models;

/// <summary>Şubenin bir paket servis platformu için entegrasyon ayarı.</summary>
public class DeliveryPlatformSetting
{
    public int Id { get; set; }
    public int BranchId { get; set; }
    public DeliveryPlatform Platform { get; set; }
    public string? StoreId { get; set; }
    public string? ApiKey { get; set; }
    public string? SecretKey { get; set; }
    public bool IsEnabled { get; set; }

    /// <summary>
    /// Turkish platform name through ToTr; an unlisted value shows its enum name.
    /// </summary>
    public string PlatformText => Platform.ToTr();
}
