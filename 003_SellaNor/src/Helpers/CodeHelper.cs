using System.Text;

namespace SellaNor.Helpers;

/// <summary>
/// Kayıt kodlarının (şirket, şube, ürün, kasa…) kanonik biçimi: büyük harf, yalnızca A-Z ve 0-9.
/// Türkçe harfler Latin karşılığına çevrilir (ç→C, ğ→G, ı/i→I, ö→O, ş→S, ü→U); boşluk ve diğer
/// karakterler atılır. Örnek: " şube-1 " → "SUBE1". Şirket kodu veritabanı adına girdiği için
/// (SellaNor_&lt;kod&gt;) güvenli karakter kümesiyle sınırlıdır.
/// </summary>
public static class CodeHelper
{
    public static string Normalize(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return "";
        var sb = new StringBuilder(code.Length);
        foreach (char ch in code)
        {
            char c = ch switch
            {
                'ç' or 'Ç' => 'C',
                'ğ' or 'Ğ' => 'G',
                'ı' or 'İ' or 'i' => 'I',
                'ö' or 'Ö' => 'O',
                'ş' or 'Ş' => 'S',
                'ü' or 'Ü' => 'U',
                _ => char.ToUpperInvariant(ch)
            };
            if (c is >= 'A' and <= 'Z' or >= '0' and <= '9') sb.Append(c);
        }
        return sb.ToString();
    }
}
