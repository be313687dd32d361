/*
 * Drives the two sales paths that have no table through OrderService. A self-order kiosk cart is
 * sent, paid by card and closed, and a phone package and a take-away order move through delivery
 * states with a courier assigned. Both tests start from SalesSetup.Create and the seeded customer
 * Pa. The results are checked through the order, POS-movement, KDS and package listings.
 */
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Tests.Sales;

/// <summary>The self-order kiosk (KioskWindow.Pay_Click) and package orders (PaketWindow).</summary>
public class KioskAndPackageTests
{
    [Fact]
    public void A_kiosk_cart_becomes_a_sent_and_card_paid_order()
    {
        var s = SalesSetup.Create("KIOSK");
        var orders = new OrderService();
        // KioskWindow.Init: the branch's first zone, PA, the first active POS, the catalogue.
        var zoneId = new ZoneService().GetAll().First(z => z.BranchId == s.BranchId).Id;
        var posId = new PosService().GetAll().First(p => p.IsActive && p.BranchId == s.BranchId).Id;
        var all = new PosCatalogService().GetProducts(s.BranchId);
        // Prices and tax rates come from the POS catalogue the kiosk screen uses: two Kola and one
        // Köfte with a note.
        var cart = new[] { (P: all.Single(p => p.Id == s.Kola.Id), Qty: 2m, Note: (string?)null), (P: all.Single(p => p.Id == s.Kofte.Id), Qty: 1m, Note: "Soğansız") };

        var order = orders.CreateOrder(s.BranchId, zoneId, s.Pa.Id, Array.Empty<int>(), s.UserId);
        foreach (var it in cart)
            orders.AddLine(order.Id, zoneId, it.P.Id, it.Qty, it.P.Price, it.P.TaxRate, it.Note, 0, s.UserId);
        var tickets = orders.SendToKitchen(order.Id, s.UserId);
        // Kola and Köfte go to different reyons, so one send makes two tickets.
        Assert.Equal(2, tickets.Count);
        // 2 × 45 + 1 × 150 = 240, paid in full by card.
        var total = cart.Sum(x => x.Qty * x.P.Price);
        var fiche = orders.SettleLines(order.Id, null, new[] { s.Pay(PaymentKind.KrediKarti, posId, total) }, null, s.UserId);

        Assert.Equal(240m, fiche.Total);
        Assert.Equal(OrderStatus.Kapandi, orders.GetById(order.Id)!.Status);
        // A closed kiosk order holds no tables.
        Assert.Empty(orders.GetById(order.Id)!.TableIds);
        // The whole 240 lands on the POS that took it.
        Assert.Equal(240m, new PosMovementService().GetBalances().Single(b => b.PosId == posId).Balance);
        Assert.Empty(new KdsService().GetTickets(s.BranchId));   // closed orders leave the KDS
    }

    [Fact]
    public void A_package_order_gets_a_courier_and_moves_through_delivery_states()
    {
        var s = SalesSetup.Create("PAKET");
        var orders = new OrderService();
        var pkg = orders.CreatePackage(s.BranchId, s.Zone.Id, s.Pa.Id, DeliveryPlatform.Telefon, OrderType.Paket,
            "Ali Veli", "05320000000", "Atatürk Cad. 1", s.UserId);
        var takeaway = orders.CreatePackage(s.BranchId, s.Zone.Id, s.Pa.Id, DeliveryPlatform.GelAl, OrderType.TakeAway,
            null, null, null, s.UserId);
        Assert.Equal((OrderType.Paket, DeliveryPlatform.Telefon, DeliveryStatus.Alindi), (pkg.OrderType, pkg.Platform, pkg.DeliveryStatus));
        Assert.Equal(("Ali Veli", "05320000000", "Atatürk Cad. 1"), (pkg.DeliveryName, pkg.DeliveryPhone, pkg.DeliveryAddress));
        s.Add(pkg, s.Kofte);
        // Both new orders appear in the active package list, compared without regard to order.
        Assert.Equal(new[] { takeaway.Id, pkg.Id }.OrderBy(x => x), orders.GetPackages(s.BranchId, false).Select(o => o.Id).OrderBy(x => x));
        Assert.Equal(150m, orders.GetPackages(s.BranchId, false).Single(o => o.Id == pkg.Id).Total);

        orders.SetDeliveryStatus(pkg.Id, DeliveryStatus.Hazirlaniyor, s.UserId);
        var courier = new CourierService().GetAll().Single(k => k.IsActive);
        // Assigning the courier also moves the status on to YolaCikti.
        orders.AssignCourier(pkg.Id, courier.Id, s.UserId);
        var read = orders.GetById(pkg.Id)!;
        Assert.Equal((courier.Id, "Mehmet Kurye", DeliveryStatus.YolaCikti), (read.CourierId!.Value, read.CourierName, read.DeliveryStatus));

        orders.SetDeliveryStatus(pkg.Id, DeliveryStatus.TeslimEdildi, s.UserId);
        orders.SetDeliveryStatus(takeaway.Id, DeliveryStatus.Iptal, s.UserId);
        // Delivered and cancelled orders leave the active list and appear only when closed ones
        // are requested.
        Assert.Empty(orders.GetPackages(s.BranchId, false));
        Assert.Equal(new[] { takeaway.Id, pkg.Id }.OrderBy(x => x), orders.GetPackages(s.BranchId, true).Select(o => o.Id).OrderBy(x => x));
    }
}
