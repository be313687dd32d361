/*
 * Reads the single e-invoice settings row, builds an invoice request from an order's paid lines,
 * and hands that request to the provider chosen in the settings. SendForOrder drives the flow:
 * GetSettings, then EInvoiceProviderFactory.Get, then BuildRequest, then provider.Send, stopping
 * with a failure result at the first step that cannot go on. Both providers pass their work to
 * EInvoiceStub, which ignores the request and returns a simulated success only in test mode. Each
 * database call opens its own company connection, so no state is shared between calls.
 */
using System.Linq;
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Models;

namespace SellaNor.Services;

/// <summary>E-Fatura sağlayıcı stratejisi. GERÇEK entegrasyon (portal/SOAP/WS-Security, on-prem certificate)
/// eklenti modülde bu interface'in implementasyonu olarak gelecek — burada SIMULASYON var.</summary>
public interface IEInvoiceProvider
{
    /// <summary>
    /// Name is passed to the stub and appears in every message the stub returns.
    /// </summary>
    string Name { get; }
    EInvoiceResult Send(EInvoiceRequest request, EInvoiceSettings settings);
}

public class EdmProvider : IEInvoiceProvider
{
    public string Name => "EDM";
    /// <summary>
    /// "EDM" is the prefix that starts the simulated invoice number; the request argument is not
    /// forwarded.
    /// </summary>
    public EInvoiceResult Send(EInvoiceRequest request, EInvoiceSettings settings) => EInvoiceStub.Send(Name, "EDM", settings);
}

public class UyumsoftProvider : IEInvoiceProvider
{
    public string Name => "Uyumsoft";
    /// <summary>
    /// Same flow as EdmProvider, with "UYM" as the invoice-number prefix.
    /// </summary>
    public EInvoiceResult Send(EInvoiceRequest request, EInvoiceSettings settings) => EInvoiceStub.Send(Name, "UYM", settings);
}

/// <summary>SIMULASYON (Sprint 17): gerçek sağlayıcı entegrasyonu eklentiye ertelendi. IsTest -> sanal sonuç
/// üretir ve NET olarak "DRAFT/SİMÜLASYON" işaretler. IsTest kapalıyken giden gerçek entegrasyon henüz YOK —
/// "gönderildi" diye sahte veri dönmez.</summary>
internal static class EInvoiceStub
{
    /// <summary>
    /// Checks run in a fixed order: missing username or password fails first, a non-test setting
    /// fails next without sending, and only test mode with both credentials set returns Success =
    /// true.
    /// </summary>
    public static EInvoiceResult Send(string name, string prefix, EInvoiceSettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.Username) || string.IsNullOrWhiteSpace(settings.Password))
            return new EInvoiceResult { Success = false, Message = $"{name} kullanıcı/parola tanımlı değil." };

        if (!settings.IsTest)
            return new EInvoiceResult { Success = false, Message = $"{name} e-Fatura entegrasyonu henüz aktif değil (eklenti modül). GERÇEK GÖNDERİM YAPILMADI." };

        return new EInvoiceResult
        {
            Success = true,
            Ettn = "SIMULASYON-" + System.Guid.NewGuid().ToString("N")[..12],
            InvoiceNo = $"{prefix}TEST{System.DateTime.Now:yyMMddHHmmss}",
            Message = $"{name} TEST/SİMÜLASYON — gerçek gönderim YOK (entegrasyon eklenti modülde gelecek).",
        };
    }
}

public static class EInvoiceProviderFactory
{
    /// <summary>
    /// Returns null for Yok or any unmapped enum value, and SendForOrder turns that null into a
    /// failure result; each call creates a new provider instance.
    /// </summary>
    public static IEInvoiceProvider? Get(EInvoiceProvider p) => p switch
    {
        EInvoiceProvider.EDM => new EdmProvider(),
        EInvoiceProvider.Uyumsoft => new UyumsoftProvider(),
        _ => null,
    };
}

/// <summary>E-Fatura AYARLARI + sipariş bazlı gönderim orkestrasyonu.
/// Gerçek portal/SOAP bağlantısı yapılmaz; gönderim sağlayıcı simülasyonuna gider.</summary>
public class EInvoiceService
{
    private readonly OrderService _orders = new();
    private readonly CustomerService _customers = new();

    public EInvoiceSettings GetSettings()
    {
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // Only the lowest-Id row is read, the same row that SaveSettings selects for update.
        cmd.CommandText = "SELECT TOP 1 Id, Provider, Username, Password, IsTest, IsEnabled FROM dbo.EInvoiceSettings ORDER BY Id;";
        using var r = cmd.ExecuteReader();
        // An empty table yields a new default EInvoiceSettings rather than null, so callers need
        // no null check.
        if (!r.Read()) return new EInvoiceSettings();
        return new EInvoiceSettings { Id = r.GetInt32(0), Provider = (EInvoiceProvider)r.GetInt32(1), Username = r.IsDBNull(2) ? null : r.GetString(2), Password = r.IsDBNull(3) ? null : r.GetString(3), IsTest = r.GetBoolean(4), IsEnabled = r.GetBoolean(5) };
    }

    public void SaveSettings(EInvoiceSettings s, int? userId)
    {
        using var conn = Database.OpenCompany();
        int? existing;
        using (var cx = conn.CreateCommand())
        {
            cx.CommandText = "SELECT TOP 1 Id FROM dbo.EInvoiceSettings ORDER BY Id;";
            // ExecuteScalar returns null when the table is empty, and "as int?" keeps that null,
            // which selects the INSERT branch below.
            existing = cx.ExecuteScalar() as int?;
        }
        using var cmd = conn.CreateCommand();
        // Insert on an empty table, otherwise update the lowest-Id row, so saving never adds a
        // second settings row.
        if (existing is null)
            cmd.CommandText = "INSERT INTO dbo.EInvoiceSettings (Provider, Username, Password, IsTest, IsEnabled, CreatedBy) VALUES (@p,@u,@pw,@t,@e,@by);";
        else
        {
            cmd.CommandText = "UPDATE dbo.EInvoiceSettings SET Provider=@p, Username=@u, Password=@pw, IsTest=@t, IsEnabled=@e, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
            cmd.Parameters.AddWithValue("@id", existing.Value);
        }
        cmd.Parameters.AddWithValue("@p", (int)s.Provider);
        CompanyService.AddNullable(cmd, "@u", s.Username);
        CompanyService.AddNullable(cmd, "@pw", s.Password);
        cmd.Parameters.AddWithValue("@t", s.IsTest);
        cmd.Parameters.AddWithValue("@e", s.IsEnabled);
        // A null userId is written as DBNull.
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? System.DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Siparişten fatura iskeleti: YALNIZ ödenmiş (SettledClFicheId set, iptal/ikram hariç) satırlar. EFatura vs EArsiv
    /// karar kuralı (basit): müşteride VKN varsa EFatura, yoksa EArsiv.</summary>
    public EInvoiceRequest BuildRequest(Order order)
    {
        var c = _customers.GetById(order.CustomerId);
        // Keeps only top-level lines (no ParentLineId) that have been settled, and leaves out
        // cancelled (Iptal) and treat lines.
        var lines = _orders.GetLines(order.Id)
            .Where(l => l.ParentLineId is null && l.SettledClFicheId is not null && l.LineStatus != OrderLineStatus.Iptal && !l.IsTreat)
            .ToList();

        var req = new EInvoiceRequest
        {
            IsEArsiv = string.IsNullOrWhiteSpace(c?.TaxNumber),
            CustomerName = c?.Name ?? "Müşteri",
            TaxNumber = c?.TaxNumber,
            TaxOffice = c?.TaxOffice,
            Address = c?.Address,
            Date = System.DateTime.Now,
        };
        // Line totals are copied as stored; the totals below are derived from these same lines.
        foreach (var l in lines)
            req.Lines.Add(new EInvoiceLine { Name = l.ProductName ?? "Ürün", Qty = l.Qty, UnitPrice = l.UnitPrice, TaxRate = l.TaxRate, LineTotal = l.LineTotal });
        // Matrah/KDV toplamı KDV oranı gruplarına göre
        foreach (var g in lines.GroupBy(l => l.TaxRate))
        {
            var totalIncl = g.Sum(x => x.LineTotal);
            // LineTotal is treated as tax-inclusive, so the net base is found by dividing it out
            // per rate group. Example: lines at rate 20 summing to 120 give 120 / 1.20 = 100.00
            // net and 20.00 tax. The tax is the remainder, so net plus tax always equals
            // GrandTotal.
            var matrah = System.Math.Round(totalIncl / (1m + g.Key / 100m), 2);
            req.MatrahTotal += matrah;
            req.TaxTotal += totalIncl - matrah;
            req.GrandTotal += totalIncl;
        }
        return req;
    }

    /// <summary>Orkestrasyon: ayarı oku, provider seç, isteği kur, provider.Send çağır. UI bunu çağırır.</summary>
    public EInvoiceResult SendForOrder(Order order, int? userId)
    {
        var settings = GetSettings();
        // A disabled module or the Yok provider fails before the order is read.
        if (!settings.IsEnabled || settings.Provider == EInvoiceProvider.Yok)
            return new EInvoiceResult { Success = false, Message = "e-Fatura modülü etkin değil. Ayarlardan açın." };
        var provider = EInvoiceProviderFactory.Get(settings.Provider);
        if (provider is null) return new EInvoiceResult { Success = false, Message = "Sağlayıcı bulunamadı." };

        var request = BuildRequest(order);
        // An order with no paid lines fails here and the provider is never called.
        if (request.Lines.Count == 0)
            return new EInvoiceResult { Success = false, Message = "Faturalanacak (ödenmiş) satır yok." };

        return provider.Send(request, settings);
    }
}
