using SellaNor.Services;

namespace SellaNor.Helpers;

/// <summary>
/// Oturumdaki rollere göre ekran yetkileri. SysAdmin her şeyi yapabilir; roller
/// DatabaseInitializer'daki adlardır (Garson, Kasiyer, Mutfak, İade, Z_Rapor).
/// </summary>
public static class Permissions
{
    /// <summary>Sipariş / masa / paket / kiosk ekranları.</summary>
    public static bool Orders => Has("Garson", "Kasiyer");

    /// <summary>Mutfak ekranı (KDS).</summary>
    public static bool Kitchen => Has("Mutfak");

    /// <summary>Kasa ve dekont işlemleri.</summary>
    public static bool Cash => Has("Kasiyer");

    /// <summary>Ödeme alma, ikram/iskonto, vardiya kapanışı.</summary>
    public static bool Payment => Has("Kasiyer");

    /// <summary>Raporlar ve özet ekranı.</summary>
    public static bool Reports => Has("Kasiyer");

    /// <summary>Kendi onayıyla iade yapabilme.</summary>
    public static bool Refund => Has("İade");

    /// <summary>Z (gün sonu) raporu alma.</summary>
    public static bool ZReport => Has("Z_Rapor");

    /// <summary>AI Hub: rollerinden birine AI yetkisi verilmiş olmalı (Roller sayfası).</summary>
    public static bool Ai
    {
        get
        {
            if (Session.IsSysAdmin) return true;
            try
            {
                var roles = new RoleService();
                return Roles().Any(roles.CanUseAi);
            }
            catch { return false; }
        }
    }

    private static bool Has(params string[] names) =>
        Session.IsSysAdmin || Roles().Any(r => names.Contains(r, StringComparer.OrdinalIgnoreCase));

    /// <summary>Oturumun rolleri; liste boşsa kullanıcının ana rolü.</summary>
    private static List<string> Roles()
    {
        if (Session.CurrentRoles.Count > 0) return Session.CurrentRoles;
        var main = Session.CurrentUser?.RoleName;
        return string.IsNullOrWhiteSpace(main) ? new List<string>() : new List<string> { main };
    }
}
