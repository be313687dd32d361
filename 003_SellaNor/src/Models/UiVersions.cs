namespace SellaNor.Models;

/// <summary>
/// Screen versions stored in CompanyUiSettings. Anything that is not "v2" (null, blank, the
/// column default 'Varsayilan', "v1") reads as "v1"; comparison ignores case, so "V2" is "v2".
/// </summary>
public static class UiVersions
{
    public const string V1 = "v1";
    public const string V2 = "v2";

    public static string Normalize(string? value)
        => string.Equals(value?.Trim(), V2, StringComparison.OrdinalIgnoreCase) ? V2 : V1;
}
