/*
 * Covers the PWA's side screens: customers and loyalty, gift cards, reports, shifts, UI settings
 * and waiter calls, all against the shared fixture company with an admin token. Data that the API
 * only reads is created through the core services after UseCompany has put the desktop session
 * back on the fixture company. Because every test in the collection shares one database, the shift
 * test first closes any shift that is already open, and the waiter call uses table index 7, which
 * the other tests leave alone.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SellaNor.Api;
using SellaNor.Api.Controllers;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;
using static SellaNor.Tests.Api.ApiFixture;

namespace SellaNor.Tests.Api;

/// <summary>The PWA's side screens: customers, loyalty, gift cards, reports, shifts, settings and service calls.</summary>
[Collection("api")]
public class BackOfficeApiTests(ApiFixture fx)
{
    [Fact]
    public async Task Customers_and_loyalty_show_a_customer_and_the_saved_loyalty_settings()
    {
        // The session must be on the fixture company before CustomerService.Save, because another
        // test may have switched it to a company of its own, and the customer would then be saved
        // there.
        fx.UseCompany();
        // CustomerEditWindow.Save_Click
        var cust = new CustomerService().Save(new Customer { Code = "MUS1", Name = "Ayşe Yılmaz", IsActive = true, CustomerType = CustomerType.Musteri },
            new List<CustomerAddress>(), Session.CurrentUserId);
        var (c, _) = await fx.LoginAsync();

        // The customer list is read over HTTP, so the customer saved through the service is looked
        // up by its id and name.
        var list = await Read<List<CustomerDto>>(await c.GetAsync("/api/customers"));
        Assert.Contains(list, x => x.Id == cust.Id && x.Name == "Ayşe Yılmaz");
        Assert.DoesNotContain(list, x => x.Code == "PA");

        // The settings are posted and then read back; only IsActive and the earn rate of 5 are
        // checked, and the third value is not.
        await Ok(await c.PostAsJsonAsync("/api/loyalty/settings", new LoyaltySettingsDto(true, 5, 1)));
        var s = await Read<LoyaltySettings>(await c.GetAsync("/api/loyalty/settings"));
        Assert.True(s.IsActive);
        Assert.Equal(5m, s.EarnRate);
        // The balance comes back as raw JSON with camelCase names; a new customer with no
        // movements has a balance of 0.
        var bal = await Read<JsonElement>(await c.GetAsync($"/api/loyalty/balance/{cust.Id}"));
        Assert.Equal(0m, bal.GetProperty("balance").GetDecimal());
        Assert.True(bal.GetProperty("isActive").GetBoolean());
        Assert.Empty(await Read<List<LoyaltyMovement>>(await c.GetAsync($"/api/loyalty/movements/{cust.Id}")));
    }

    [Fact]
    public async Task A_gift_card_is_sold_for_cash_found_by_code_and_cancelled()
    {
        var (c, _) = await fx.LoginAsync();
        // The six-argument form leaves the last two parameters at their defaults and names no cash
        // register, and the API must refuse it with 400; the next call adds 0 and the fixture's
        // register.
        await Status(HttpStatusCode.BadRequest, c.PostAsJsonAsync("/api/giftcards", new GiftCardIssueRequest(100, null, null, null, null, null)));
        var card = await Read<GiftCard>(await c.PostAsJsonAsync("/api/giftcards",
            new GiftCardIssueRequest(100, null, null, null, null, "doğum günü", 0, fx.CashRegisterId)));
        // The card starts with the full 100 and is tied to the branch the token was issued for.
        Assert.Equal(100m, card.Balance);
        Assert.Equal(fx.BranchId, card.BranchId);

        var found = await Read<GiftCard>(await c.GetAsync($"/api/giftcards/by-code/{card.Code}"));
        Assert.Equal(card.Id, found.Id);
        // Selling the card must leave at least one movement behind.
        Assert.NotEmpty(await Read<List<GiftCardMovement>>(await c.GetAsync($"/api/giftcards/{card.Id}/movements")));
        // DELETE cancels the card instead of removing it: the card still appears in the list
        // below, with status Iptal.
        await Ok(await c.DeleteAsync($"/api/giftcards/{card.Id}"));
        Assert.Equal(GiftCardStatus.Iptal, (await Read<List<GiftCard>>(await c.GetAsync("/api/giftcards"))).Single(g => g.Id == card.Id).Status);
    }

    [Fact]
    public async Task Reports_answer_for_today()
    {
        var (c, _) = await fx.LoginAsync();
        // Each report gets a one-day range, with from and to both set to today as yyyy-MM-dd.
        var day = DateTime.Today.ToString("yyyy-MM-dd");
        await Ok(await c.GetAsync("/api/reports/dashboard"));
        await Ok(await c.GetAsync($"/api/reports/z-list?from={day}&to={day}"));
        await Ok(await c.GetAsync($"/api/reports/fiche?from={day}&to={day}"));
        await Ok(await c.GetAsync($"/api/reports/cancellations?from={day}&to={day}"));
        await Ok(await c.GetAsync($"/api/reports/kiosk-money?from={day}&to={day}"));
        var live = await Read<JsonElement>(await c.GetAsync($"/api/reports/tables-live?zoneId={fx.ZoneId}"));
        Assert.Equal(JsonValueKind.Array, live.ValueKind);
        // tables-live has one entry for each table of the zone, so its length is the 10 tables the
        // fixture saved.
        Assert.Equal(fx.TableIds.Count, live.GetArrayLength());
    }

    [Fact]
    public async Task A_shift_is_opened_reported_and_closed()
    {
        var (c, _) = await fx.LoginAsync();
        // A settlement elsewhere in this run may have opened today's shift already: close it first.
        var cur = await c.GetAsync("/api/shifts/current");
        await Ok(cur);
        // When no shift is open, the current endpoint may answer 200 with an empty body or the
        // literal null; only a real body is deserialized.
        if (cur.StatusCode == HttpStatusCode.OK && (await cur.Content.ReadAsStringAsync()) is { Length: > 0 } body && body != "null")
        {
            // The Web defaults match the API's camelCase property names without regard to case.
            var open = JsonSerializer.Deserialize<Shift>(body, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
            // Closing with a count of 0 only clears the way, and its figures are never checked.
            await Ok(await c.PostAsJsonAsync($"/api/shifts/{open.Id}/close", new CloseShiftRequest(0, null)));
        }

        var shift = await Read<Shift>(await c.PostAsJsonAsync("/api/shifts/open", new OpenShiftRequest(100)));
        Assert.Equal(100m, shift.OpeningFloat);
        // A second open while a shift is already open must be refused with 400.
        await Status(HttpStatusCode.BadRequest, c.PostAsJsonAsync("/api/shifts/open", new OpenShiftRequest(100)));
        // The current shift must now be the one just opened, so the open above really took effect.
        Assert.Equal(shift.Id, (await Read<Shift>(await c.GetAsync("/api/shifts/current"))).Id);
        var rep = await Read<ShiftReport>(await c.GetAsync($"/api/shifts/{shift.Id}/report"));
        Assert.Equal(100m, rep.OpeningFloat);

        await Ok(await c.PostAsJsonAsync($"/api/shifts/{shift.Id}/close", new CloseShiftRequest(100, "gün sonu")));
        var listed = (await Read<List<Shift>>(await c.GetAsync("/api/shifts/list"))).Single(s => s.Id == shift.Id);
        // ClosingCounted holds the 100 sent in the close request, and closing sets ClosedAt.
        Assert.Equal(100m, listed.ClosingCounted);
        Assert.NotNull(listed.ClosedAt);
        // An id of 999999, which none of the tests create, must give 404 for the report.
        await Status(HttpStatusCode.NotFound, c.GetAsync("/api/shifts/999999/report"));
    }

    [Fact]
    public async Task Settings_give_the_ui_versions_and_note_presets()
    {
        var (c, _) = await fx.LoginAsync();
        var ui = await Read<JsonElement>(await c.GetAsync("/api/settings/ui"));
        Assert.True(ui.GetProperty("isAdisyonV2").GetBoolean());   // CompanyService.Create sets V2
        Assert.True(ui.GetProperty("isMutfakV2").GetBoolean());
        var presets = await Read<JsonElement>(await c.GetAsync("/api/settings/note-presets"));
        // The "general" preset list must not be empty.
        Assert.True(presets.GetProperty("general").GetArrayLength() > 0);
    }

    [Fact]
    public async Task A_waiter_call_is_created_listed_and_completed()
    {
        var (c, _) = await fx.LoginAsync();
        var table = fx.TableIds[7];
        var made = await Read<JsonElement>(await c.PostAsJsonAsync("/api/service-requests",
            new CreateServiceRequestDto { TableId = table, ZoneId = fx.ZoneId, Type = 0, Note = "hesap" }));
        int id = made.GetProperty("id").GetInt32();
        var active = await Read<List<JsonElement>>(await c.GetAsync("/api/service-requests"));
        // Assert.Single with a predicate both checks that exactly one active request has the new
        // id and returns that row for the tableId check.
        var row = Assert.Single(active, r => r.GetProperty("id").GetInt32() == id);
        Assert.Equal(table, row.GetProperty("tableId").GetInt32());

        await Ok(await c.PostAsync($"/api/service-requests/{id}/complete", null));
        // A completed request drops out of the active list.
        Assert.DoesNotContain(await Read<List<JsonElement>>(await c.GetAsync("/api/service-requests")), r => r.GetProperty("id").GetInt32() == id);
        // A table id that does not exist must give 404; no ZoneId is sent here.
        await Status(HttpStatusCode.NotFound, c.PostAsJsonAsync("/api/service-requests", new CreateServiceRequestDto { TableId = 999999, Type = 0 }));
    }
}
