/*
 * Wraps a company as a combo box row showing its name and code, or builds the single trailing "new
 * company" row instead.
 */
namespace SellaNor.Views;

public class CompanyListItem
{
    public Models.Company? Company { get; }
    public string? Display { get; }
    public bool IsNew { get; }   // ComboBox'ın sonundaki "+ Yeni Şirket Kur" satırı
    public CompanyListItem(Models.Company company)
    {
        Company = company;
        Display = company.Name + " (" + company.Code + ")";
        IsNew = false;
    }
    /// <summary>
    /// Only reachable through NewItem, so Company stays null on this row and IsNew is the flag that
    /// tells it apart.
    /// </summary>
    private CompanyListItem() { Display = "＋ Yeni Şirket Kur"; IsNew = true; }
    public static CompanyListItem NewItem() => new();
}
