/*
 * Checks whether the current session's license includes a feature. With no license loaded every
 * check fails, and Require shows a warning when access is refused.
 */
using SellaNor.Licensing;
using SellaNor.Models;

namespace SellaNor.Helpers;

public static class LicenseGuard
{
    public static bool Has(Feature f) => Session.CurrentLicense?.Has(f) ?? false;

    // Modüle girişte çağrılır; true döndürürse giriş devam eder.
    public static bool Require(Feature f, string moduleName)
    {
        if (Has(f)) return true;
        Dialog.Warn(moduleName + " modülü lisansınızda yok.", "Lisans");
        return false;
    }
}
