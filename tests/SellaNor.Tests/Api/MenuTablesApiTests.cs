/*
 * Checks the two loads the order screen makes first: the menu and the table board. The menu test
 * saves a product with an image through the fixture, so it can compare the bytes the API serves
 * with the bytes saved, and it contrasts that product with the fixture's tea, which has no image.
 * The tables test compares the board of the fixture's zone with the table ids the fixture saved,
 * without regard to order.
 */
using System.Net;
using System.Text.Json;
using SellaNor.Api;
using static SellaNor.Tests.Api.ApiFixture;

namespace SellaNor.Tests.Api;

/// <summary>What the order screen loads first: the menu (with images) and the zones and table board.</summary>
[Collection("api")]
public class MenuTablesApiTests(ApiFixture fx)
{
    /// <summary>A 1×1 PNG.</summary>
    static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    [Fact]
    public async Task Menu_lists_categories_and_priced_products_and_serves_the_product_image()
    {
        fx.UseCompany();
        // SaveProduct runs through the core services, so UseCompany must first put the session on
        // the fixture company; the price of 75 and the Png image are checked below.
        var cakeId = fx.SaveProduct("PASTA", "Pasta", 75m, Png);
        var (client, _) = await fx.LoginAsync();

        var cats = await Read<List<CategoryDto>>(await client.GetAsync("/api/menu/categories"));
        Assert.Contains(cats, c => c.Id == fx.CategoryId && c.Name == "İçecek");
        var products = await Read<List<MenuProductDto>>(await client.GetAsync("/api/menu/products"));
        var tea = Assert.Single(products, p => p.Id == fx.TeaId);
        Assert.Equal(20m, tea.Price);
        // The tea was saved with only the fixture's category, so its CategoryIds is exactly that
        // one id.
        Assert.Equal(new[] { fx.CategoryId }, tea.CategoryIds);
        Assert.False(tea.HasImage);
        var cake = Assert.Single(products, p => p.Id == cakeId);
        // HasImage lets the client know whether to ask for the image at all; the tea, saved
        // without one, reports false above.
        Assert.True(cake.HasImage);
        Assert.Equal(75m, cake.Price);

        var img = await client.GetAsync($"/api/menu/products/{cakeId}/image");
        await Ok(img);
        Assert.Equal("image/png", img.Content.Headers.ContentType?.MediaType);
        // The served bytes must equal the saved array exactly.
        Assert.Equal(Png, await img.Content.ReadAsByteArrayAsync());
        // A product with no image answers 404, not an empty body.
        await Status(HttpStatusCode.NotFound, client.GetAsync($"/api/menu/products/{fx.TeaId}/image"));
    }

    [Fact]
    public async Task Tables_list_the_branch_zones_and_the_board_of_a_zone()
    {
        var (client, _) = await fx.LoginAsync();
        var zones = await Read<List<JsonElement>>(await client.GetAsync("/api/tables/zones"));
        Assert.Contains(zones, z => z.GetProperty("id").GetInt32() == fx.ZoneId && z.GetProperty("name").GetString() == "Salon");

        var board = await Read<List<JsonElement>>(await client.GetAsync($"/api/tables/board?zoneId={fx.ZoneId}"));
        // Both sides are sorted because the order of the board is not part of what is checked.
        Assert.Equal(fx.TableIds.OrderBy(i => i), board.Select(t => t.GetProperty("tableId").GetInt32()).OrderBy(i => i));
        // An unknown zone id must give 404.
        await Status(HttpStatusCode.NotFound, client.GetAsync("/api/tables/board?zoneId=999999"));
    }
}
