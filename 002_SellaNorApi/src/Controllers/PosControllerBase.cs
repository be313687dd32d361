using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SellaNor.Helpers;

namespace SellaNor.Api.Controllers;

/// <summary>
/// API katmanının temel sınıfı. Şube/kullanıcı/firma bilgisi Session'dan okunur.
/// </summary>
[ApiController]
[Authorize]
public abstract class PosControllerBase : ControllerBase
{
    /// <summary>
    /// An explicit q wins over the session branch; 0 means no branch is known.
    /// </summary>
    protected int BranchId(int? q = null) =>
        q ?? Session.CurrentBranch?.Id ?? 0;

    protected int? UserId => Session.CurrentUserId;

    /// <summary>
    /// Empty string when there is no current company, so notifications are keyed with an empty
    /// company code.
    /// </summary>
    protected string CompanyCode => Session.CurrentCompany?.Code ?? "";
}
