using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SellaNor.Api;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;
using static SellaNor.Tests.Api.ApiFixture;

namespace SellaNor.Tests.Api;

/// <summary>The waiter's and cashier's bill work over /api/orders, /api/pos and /api/kitchen.</summary>
[Collection("api")]
public class OrdersApiTests(ApiFixture fx)
{
    public static async Task<Order> Open(HttpClient c, ApiFixture fx, int tableId) =>
        await Read<Order>(await c.PostAsJsonAsync("/api/orders/open", new OpenOrderRequest(tableId, fx.ZoneId)));

    public static async Task<OrderLine> Add(HttpClient c, int orderId, int productId, decimal qty) =>
        await Read<OrderLine>(await c.PostAsJsonAsync($"/api/orders/{orderId}/lines", new AddLineRequest(productId, qty, null, 0)));

    static async Task<List<OrderLine>> Lines(HttpClient c, int orderId) =>
        await Read<List<OrderLine>>(await c.GetAsync($"/api/orders/{orderId}/lines"));

    static async Task<JsonElement> ByTable(HttpClient c, int tableId) =>
        await Read<JsonElement>(await c.GetAsync($"/api/orders/by-table/{tableId}"));

    [Fact]
    public async Task A_bill_is_opened_edited_sent_split_moved_merged_flagged_and_discounted_by_campaign()
    {
        var (c, _) = await fx.LoginAsync();
        var t = fx.TableIds;
        var order = await Open(c, fx, t[0]);
        Assert.Equal(order.Id, (await Open(c, fx, t[0])).Id);     // opening an occupied table returns its bill

        var tea = await Add(c, order.Id, fx.TeaId, 2);
        Assert.Equal(20m, tea.UnitPrice);                           // the price comes from the server's menu
        var toast = await Add(c, order.Id, fx.ToastId, 1);
        await Status(HttpStatusCode.BadRequest, c.PostAsJsonAsync($"/api/orders/{order.Id}/lines", new AddLineRequest(fx.TeaId, 0, null, 0)));
        await Ok(await c.PatchAsJsonAsync($"/api/orders/lines/{tea.Id}/qty", new ChangeQtyRequest(3)));
        await Ok(await c.DeleteAsync($"/api/orders/lines/{toast.Id}?reason=yanlis"));
        var lines = await Lines(c, order.Id);
        Assert.Equal(3m, lines.Single(l => l.Id == tea.Id).Qty);
        Assert.DoesNotContain(lines, l => l.Id == toast.Id && l.LineStatus != OrderLineStatus.Iptal);

        var tickets = await Read<List<KitchenTicket>>(await c.PostAsync($"/api/orders/{order.Id}/send", null));
        Assert.Contains(tickets.SelectMany(k => k.Lines), l => l.Name == "Çay" && l.Qty == 3m);
        Assert.Equal(OrderLineStatus.MutfagaGonderildi, (await Lines(c, order.Id)).Single(l => l.Id == tea.Id).LineStatus);

        // Split a new toast to table 2, move that bill to table 3, merge it back.
        var toast2 = await Add(c, order.Id, fx.ToastId, 1);
        var split = await Read<Order>(await c.PostAsJsonAsync($"/api/orders/{order.Id}/split", new SplitRequest(new List<int> { toast2.Id }, t[1])));
        Assert.Contains(await Lines(c, split.Id), l => l.ProductId == fx.ToastId);
        Assert.DoesNotContain(await Lines(c, order.Id), l => l.Id == toast2.Id);
        await Ok(await c.PostAsJsonAsync($"/api/orders/{split.Id}/move", new MoveRequest(t[2])));
        Assert.Equal(JsonValueKind.Null, (await ByTable(c, t[1])).GetProperty("order").ValueKind);
        Assert.Equal(split.Id, (await ByTable(c, t[2])).GetProperty("order").GetProperty("id").GetInt32());
        await Ok(await c.PostAsJsonAsync($"/api/orders/{split.Id}/merge", new MergeRequest(order.Id)));
        // The emptied source closes and hands its table to the target bill.
        Assert.Equal(order.Id, (await ByTable(c, t[2])).GetProperty("order").GetProperty("id").GetInt32());
        Assert.Contains(await Lines(c, order.Id), l => l.ProductId == fx.ToastId && l.LineStatus != OrderLineStatus.Iptal);

        await Ok(await c.PostAsJsonAsync($"/api/orders/{order.Id}/flags", new OrderFlagsRequest(true, true)));
        await Ok(await c.PostAsJsonAsync($"/api/orders/{order.Id}/cover", new CoverRequest(3)));
        await Ok(await c.PostAsJsonAsync($"/api/orders/{order.Id}/order-note", new NoteRequest("cam kenarı")));
        var head = (await ByTable(c, t[0])).GetProperty("order");
        Assert.True(head.GetProperty("isVip").GetBoolean());
        Assert.True(head.GetProperty("priority").GetBoolean());
        Assert.Equal(3, head.GetProperty("coverCount").GetInt32());
        Assert.Equal("cam kenarı", head.GetProperty("note").GetString());

        // A 10 % whole-bill campaign as CampaignEditWindow saves it.
        fx.UseCompany();
        var camp = new CampaignService().Save(new Campaign
        {
            Code = "YUZDE10", Name = "Yüzde 10", Type = CampaignType.TumSiparisYuzde, Value = 10,
            StartDateTime = DateTime.Now.AddDays(-1), EndDateTime = DateTime.Now.AddDays(1), AllBranches = true, IsActive = true
        }, Session.CurrentUserId);
        var offers = await Read<List<CampaignDto>>(await c.GetAsync($"/api/orders/{order.Id}/campaigns"));
        Assert.Contains(offers, o => o.Id == camp.Id && !o.Applied && o.Eligible);
        await Ok(await c.PostAsync($"/api/orders/{order.Id}/campaigns/{camp.Id}", null));
        Assert.Contains(await Read<List<CampaignDto>>(await c.GetAsync($"/api/orders/{order.Id}/campaigns")), o => o.Id == camp.Id && o.Applied);
        Assert.True((await Lines(c, order.Id)).Sum(l => l.DiscountAmount) > 0);
        await Ok(await c.DeleteAsync($"/api/orders/{order.Id}/campaigns"));
        Assert.DoesNotContain(await Read<List<CampaignDto>>(await c.GetAsync($"/api/orders/{order.Id}/campaigns")), o => o.Applied);

        await Status(HttpStatusCode.NotFound, c.GetAsync("/api/orders/999999/lines"));
    }

    [Fact]
    public async Task A_cashier_treats_discounts_settles_part_and_pays_the_rest_in_cash()
    {
        var (c, _) = await fx.LoginAsync();
        var order = await Open(c, fx, fx.TableIds[3]);
        var tea = await Add(c, order.Id, fx.TeaId, 2);        // 40
        var toast = await Add(c, order.Id, fx.ToastId, 1);    // 50, treated
        var tea2 = await Add(c, order.Id, fx.TeaId, 1);       // 20 - 5
        await Ok(await c.PostAsJsonAsync($"/api/orders/lines/{toast.Id}/treat", new TreatRequest(true)));
        await Ok(await c.PostAsJsonAsync($"/api/orders/lines/{tea2.Id}/discount", new DiscountRequest(5)));
        var lines = await Lines(c, order.Id);
        Assert.True(lines.Single(l => l.Id == toast.Id).IsTreat);
        Assert.Equal(5m, lines.Single(l => l.Id == tea2.Id).DiscountAmount);

        var unpaid = await Read<List<UnpaidTable>>(await c.GetAsync("/api/orders/unpaid"));
        var u = unpaid.Single(u => u.OrderId == order.Id);
        Assert.Equal(55m, u.Total);
        Assert.Equal(fx.TableCodes[3], u.TableCodes);

        var cash = await Read<List<InstrumentDto>>(await c.GetAsync("/api/pos/instruments?kind=0"));
        Assert.Contains(cash, i => i.Id == fx.CashRegisterId);

        // Without a cash register the payment is refused; then the first tea is settled on its own.
        await Status(HttpStatusCode.BadRequest, c.PostAsJsonAsync($"/api/orders/{order.Id}/settle",
            new SettleRequest(new List<int> { tea.Id }, new List<PaymentLineDto> { new(0, 40, null, 0) }, null)));
        var part = await Read<ClFiche>(await c.PostAsJsonAsync($"/api/orders/{order.Id}/settle",
            new SettleRequest(new List<int> { tea.Id }, new List<PaymentLineDto> { new(0, 40, fx.CashRegisterId, 0) }, null)));
        Assert.Equal(40m, part.Total);

        var rest = await Read<ClFiche>(await c.PostAsJsonAsync($"/api/orders/{order.Id}/pay",
            new PayRequest(new List<PaymentLineDto> { new(0, 20, fx.CashRegisterId, 0) }, null)));
        Assert.Equal(15m, rest.Total);
        Assert.Equal(JsonValueKind.Null, (await ByTable(c, fx.TableIds[3])).GetProperty("order").ValueKind);
        Assert.DoesNotContain(await Read<List<UnpaidTable>>(await c.GetAsync("/api/orders/unpaid")), u => u.OrderId == order.Id);
    }

    [Fact]
    public async Task The_kitchen_sees_a_sent_line_and_moves_it_through_start_ready_delivered()
    {
        var (c, _) = await fx.LoginAsync();
        var order = await Open(c, fx, fx.TableIds[4]);
        var tea = await Add(c, order.Id, fx.TeaId, 1);
        Assert.DoesNotContain(await Read<List<KdsLine>>(await c.GetAsync("/api/kitchen/tickets")), k => k.LineId == tea.Id);
        await Ok(await c.PostAsync($"/api/orders/{order.Id}/send", null));

        async Task<KdsLine> Line() => (await Read<List<KdsLine>>(await c.GetAsync("/api/kitchen/tickets?includeDone=true"))).Single(k => k.LineId == tea.Id);
        Assert.Equal(OrderLineStatus.MutfagaGonderildi, (await Line()).LineStatus);
        await Ok(await c.PostAsync($"/api/kitchen/lines/{tea.Id}/start", null));
        Assert.Equal(OrderLineStatus.Hazirlaniyor, (await Line()).LineStatus);
        await Ok(await c.PostAsync($"/api/kitchen/lines/{tea.Id}/ready", null));
        Assert.Equal(OrderLineStatus.Hazir, (await Line()).LineStatus);
        await Ok(await c.PostAsync($"/api/kitchen/lines/{tea.Id}/delivered", null));
        Assert.Equal(OrderLineStatus.Teslim, (await Lines(c, order.Id)).Single(l => l.Id == tea.Id).LineStatus);
        await Status(HttpStatusCode.NotFound, c.PostAsync("/api/kitchen/lines/999999/start", null));
    }

    /// <summary>The "done when": admin logs in, opens the table, adds two products, sends them,
    /// the kitchen sees the ticket, the bill is settled in cash and shows in the fiche report.</summary>
    [Fact]
    public async Task End_to_end_order_to_kitchen_to_cash_to_fiche_report()
    {
        var (c, login) = await fx.LoginAsync();
        Assert.Equal("patron", login.LandingScreen);
        var order = await Open(c, fx, fx.TableIds[5]);
        var tea = await Add(c, order.Id, fx.TeaId, 1);
        var toast = await Add(c, order.Id, fx.ToastId, 1);
        await Ok(await c.PostAsync($"/api/orders/{order.Id}/send", null));

        var kds = await Read<List<KdsLine>>(await c.GetAsync("/api/kitchen/tickets"));
        Assert.Equal(new[] { tea.Id, toast.Id }, kds.Where(k => k.OrderId == order.Id).Select(k => k.LineId).OrderBy(i => i));
        Assert.All(kds.Where(k => k.OrderId == order.Id), k => Assert.Equal(fx.TableCodes[5], k.TableCodes));

        var cash = (await Read<List<InstrumentDto>>(await c.GetAsync("/api/pos/instruments?kind=0"))).First();
        var fiche = await Read<ClFiche>(await c.PostAsJsonAsync($"/api/orders/{order.Id}/settle",
            new SettleRequest(new List<int> { tea.Id, toast.Id }, new List<PaymentLineDto> { new(0, 70, cash.Id, 0) }, null)));
        Assert.Equal(70m, fiche.Total);

        var day = DateTime.Today.ToString("yyyy-MM-dd");
        var report = await Read<List<FicheReportRow>>(await c.GetAsync($"/api/reports/fiche?from={day}&to={day}"));
        var row = Assert.Single(report, r => r.FicheCode == fiche.Code);
        Assert.Equal(order.Code, row.OrderCode);
        Assert.Equal(70m, row.Total);
        Assert.Contains("Nakit", row.Payments);
        Assert.Equal(login.BranchName, row.BranchName);
        Assert.Equal(fx.TableCodes[5], row.TableCodes);
        Assert.Equal(login.FullName, row.CashierName);
    }
}
