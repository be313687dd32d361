using System.IO;
using System.Text.Json;

namespace SellaNor.Helpers;

/// <summary>
/// Son girilen şirket/şube/kullanıcı ve seçilen tema; kullanıcının AppData klasöründe
/// (SellaNor\login.json) küçük bir JSON dosyası.
/// </summary>
public class LoginPreferences
{
    public string CompanyCode { get; set; } = "";
    public int? BranchId { get; set; }
    public string Username { get; set; } = "";
    public string Theme { get; set; } = "";

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SellaNor", "login.json");

    /// <summary>Dosya yoksa ya da okunamıyorsa boş tercihler döner.</summary>
    public static LoginPreferences Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<LoginPreferences>(File.ReadAllText(FilePath)) ?? new LoginPreferences();
        }
        catch { }
        return new LoginPreferences();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch { }
    }
}
