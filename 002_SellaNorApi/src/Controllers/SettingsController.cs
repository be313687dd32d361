/*
 * Read-only settings endpoints. One returns the company's order-ticket and kitchen UI version
 * choices, as both raw values and V2 flags. The other returns the fixed general and allergy note
 * presets. NotePresets uses the fully qualified type name because inside this class the simple
 * name resolves to the method itself.
 */
using Microsoft.AspNetCore.Mvc;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Api.Controllers;

[Route("api/settings")]
public class SettingsController : PosControllerBase
{
    /// <summary>Firma başına UI versiyon seçimi (adisyon v1/v2, mutfak v1/v2).</summary>
    [HttpGet("ui")]
    public ActionResult<object> Ui()
    {
        // Get takes no company or branch argument here.
        var s = new CompanyUiSettingsService().Get();
        return Ok(new
        {
            adisyonVersion = s.AdisyonVersion,
            mutfakVersion = s.MutfakVersion,
            isAdisyonV2 = s.IsAdisyonV2,
            isMutfakV2 = s.IsMutfakV2,
        });
    }

    /// <summary>Sipariş notu hazır şablonları — genel/alerji.</summary>
    [HttpGet("note-presets")]
    public ActionResult<object> NotePresets() => Ok(new
    {
        general = SellaNor.Models.NotePresets.General,
        allergy = SellaNor.Models.NotePresets.Allergy,
    });
}
