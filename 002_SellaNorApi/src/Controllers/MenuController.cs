/*
 * Read-only menu for the sales screen. Categories and the branch's products come with only a flag
 * saying whether an image exists, and clients fetch each product's picture separately through the
 * image endpoint.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SellaNor.Models;
using SellaNor.Services;
namespace SellaNor.Api.Controllers;
/// <summary>Satış ekranının menüsü: kategoriler + ürünler (satış durduruldu/
/// menü bayrakları dahil). Sadece okuma.</summary>
[Route("api/menu")]
public class MenuController : PosControllerBase
{
    private readonly PosCatalogService _catalog = new();
    private readonly ProductService _products = new();
    [HttpGet("categories")]
    public ActionResult<IEnumerable<CategoryDto>> Categories() =>
        Ok(_catalog.GetCategories().Select(c => new CategoryDto(c.Id, c.Name, c.Image is { Length: > 0 })));
    /// <summary>Şubenin ürünleri; fiyat listesi verilirse o listeye göre.</summary>
    [HttpGet("products")]
    public ActionResult<IEnumerable<MenuProductDto>> Products([FromQuery] int? priceListId)
    {
        var list = _catalog.GetProducts(BranchId(), priceListId);
        // CategoryIds is copied to a list, so one product can carry several category ids.
        var dtos = list.Select(p => new MenuProductDto(p.Id, p.Code, p.Name, p.Description, p.Price, p.TaxRate,
            p.IsSalesStopped, p.IsMenu, p.Image is { Length: > 0 }, p.CategoryIds.ToList()));
        return Ok(dtos);
    }
    [HttpGet("products/{id:int}/image")]
    [ResponseCache(Duration = 3600)]
    public IActionResult Image(int id)
    {
        // Only the first stored image is served, always labelled image/png, and responses may be
        // cached for an hour; a product without image bytes gives 404.
        var img = _products.GetImages(id).FirstOrDefault()?.Image;
        return img is { Length: > 0 } ? File(img, "image/png") : NotFound();
    }
}
