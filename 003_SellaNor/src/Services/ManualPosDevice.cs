using SellaNor.Models;
namespace SellaNor.Services;

/// <summary>Sabit "anlık" POS sağlayıcı — gerçek POS yapılandırılana kadar kullanılan varsayılan.</summary>
public class ManualPosDevice : IPosDevice
{
    /// <summary>
    /// Always reports success with no card interaction, whatever the amount or currency; the amount
    /// is never checked, so zero or negative values are approved too.
    /// </summary>
    public PosResult Charge(decimal amount, int currencyId) => new(true, null, "Manuel POS");
}

/// <summary>Aktif POS sağlayıcı (ödeme ekranı buradan alır).</summary>
public static class PosDeviceFactory
{
    /// <summary>
    /// Process-wide mutable default; replacing it switches the provider for every caller that reads
    /// Current afterwards.
    /// </summary>
    public static IPosDevice Current { get; set; } = new ManualPosDevice();
}
