using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SellaNor.Services;
namespace SellaNor.Api.Controllers;
/// <summary>Veresiye için müşteri listesi — sadece okuma. Garson/kasiyer
/// sipariş girerken ürün gibi aratıp seçer; cari oluşturma/düzenleme PC'de.</summary>
[Route("api/customers")]
[Authorize(Roles = "SysAdmin,Kasiyer,Garson")]
public class CustomersController : PosControllerBase
{
    /// <summary>
    /// The customer whose code is exactly "PA" (case-sensitive match) is left out of the list.
    /// GetAll is called with false.
    /// </summary>
    [HttpGet]
    public ActionResult<IEnumerable<CustomerDto>> List() =>
        Ok(new CustomerService().GetAll(false).Where(c => c.Code != "PA").Select(c => new CustomerDto(c.Id, c.Code, c.Name)));
}
