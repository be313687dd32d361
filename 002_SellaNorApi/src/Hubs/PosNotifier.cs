using Microsoft.AspNetCore.SignalR;
namespace SellaNor.Api.Hubs;
/// <summary>
/// Yazılımdaki bir iş (sipariş girildi, mutfak işi hazır, masa değişti) olunca
/// ilgili cihazlara anlık bildirim yollar. Grup adı PosHub.BranchGroup ile aynıdır
/// (şirket + şube).
/// </summary>
public class PosNotifier
{
    /// <summary>
    /// Group names come from PosHub.BranchGroup, so only clients that joined that company and
    /// branch group receive events. Only KitchenTicketReady forwards its payload; the other events
    /// send just their name, and clients refetch.
    /// </summary>
    private readonly IHubContext<PosHub> hub;
    public PosNotifier(IHubContext<PosHub> hub) => this.hub = hub;
    /// Yeni sipariş fişi (mutfak ekranı yeniden çeker).
    public Task NewKitchenTicket(string companyCode, int branchId, object? ticket = null)
        => hub.Clients.Group(PosHub.BranchGroup(companyCode, branchId)).SendAsync("NewTicket");
    /// Bir kalemin hazırlanıp hazır hale geldiği bilgisi (garsona).
    public Task KitchenTicketReady(string companyCode, int branchId, object payload)
        => hub.Clients.Group(PosHub.BranchGroup(companyCode, branchId)).SendAsync("TicketReady", payload);
    /// Masa dolu/boş durumu değişti.
    public Task TableChanged(string companyCode, int branchId, object? payload = null)
        => hub.Clients.Group(PosHub.BranchGroup(companyCode, branchId)).SendAsync("TableChanged");
    /// Servis (adisyon) değişti — açılan/taşınan/kapanan.
    public Task ServiceChanged(string companyCode, int branchId, object? payload = null)
        => hub.Clients.Group(PosHub.BranchGroup(companyCode, branchId)).SendAsync("ServiceChanged");
}
