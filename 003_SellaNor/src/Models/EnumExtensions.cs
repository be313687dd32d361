/*
 * Maps enums to the Turkish labels shown on screens and adds small rules for payments and
 * documents. Most ToTr overloads, and ToLabel, fall back to the enum's own name, so a new member
 * shows its identifier until a case is written for it. The rule helpers build on each other:
 * RequiresInstrument includes every IsCardType kind, and RunsStock is true exactly where StockSign
 * is non-zero. NeedsCustomer compares numeric values as a range. CodeSeriesType.ToTr casts
 * unlisted types to DocType through their numbers, and DefaultPrefix returns an empty string for
 * unlisted types.
 */
namespace SellaNor.Models;

/// <summary>Enum'ların ekranda gösterilen Türkçe adları ve davranış yardımcıları.</summary>
public static class EnumExtensions
{
    // ---------------- PaymentKind ----------------
    public static string ToTr(this PaymentKind k) => k switch
    {
        PaymentKind.Nakit => "Nakit",
        PaymentKind.KrediKarti => "Kredi Kartı",
        PaymentKind.YemekCeki => "Yemek Çeki",
        PaymentKind.AcikHesap => "Açık Hesap",
        PaymentKind.BankaKarti => "Banka Kartı",
        PaymentKind.Temassiz => "Temassız",
        PaymentKind.QrOdeme => "QR Ödeme",
        PaymentKind.MobilOdeme => "Mobil Ödeme",
        PaymentKind.HavaleEft => "Havale/EFT",
        PaymentKind.OnlineOdeme => "Online Ödeme",
        PaymentKind.HediyeCeki => "Hediye Çeki",
        PaymentKind.PuanSadakat => "Puan/Sadakat",
        _ => k.ToString()
    };

    /// <summary>POS cihazından geçen (kart/temassız/QR/mobil) ödemeler; hareketi POS hesabına yazılır.</summary>
    public static bool IsCardType(this PaymentKind k) =>
        k is PaymentKind.KrediKarti or PaymentKind.BankaKarti or PaymentKind.Temassiz
          or PaymentKind.QrOdeme or PaymentKind.MobilOdeme;

    /// <summary>Tahsilatta araç (kasa/POS/banka/yemek çeki/hediye çeki) seçimi zorunlu olan türler.</summary>
    public static bool RequiresInstrument(this PaymentKind k) =>
        k is PaymentKind.Nakit or PaymentKind.YemekCeki or PaymentKind.HavaleEft or PaymentKind.HediyeCeki
        || k.IsCardType();

    // ---------------- CashMovementType ----------------
    public static string ToTr(this CashMovementType t) => t switch
    {
        CashMovementType.Tahsilat => "Tahsilat",
        CashMovementType.Giris => "Giriş",
        CashMovementType.Cikis => "Çıkış",
        CashMovementType.TransferGiris => "Transfer Giriş",
        CashMovementType.TransferCikis => "Transfer Çıkış",
        _ => t.ToString()
    };

    // ---------------- CustomerType ----------------
    public static string ToTr(this CustomerType t) => t switch
    {
        CustomerType.Musteri => "Müşteri",
        CustomerType.Tedarikci => "Tedarikçi",
        CustomerType.Her => "Müşteri + Tedarikçi",
        _ => t.ToString()
    };

    // ---------------- DocType ----------------
    public static string ToTr(this DocType t) => t switch
    {
        DocType.AlisSiparis => "Alış Siparişi",
        DocType.SatisSiparis => "Satış Siparişi",
        DocType.AlisIrsaliye => "Alış İrsaliyesi",
        DocType.SatisIrsaliye => "Satış İrsaliyesi",
        DocType.AlisFatura => "Alış Faturası",
        DocType.SatisFatura => "Satış Faturası",
        DocType.AlisIadeFatura => "Alış İade Faturası",
        DocType.SatisIadeFatura => "Satış İade Faturası",
        DocType.DepoTransfer => "Depo Transferi",
        DocType.Sayim => "Sayım",
        DocType.Fire => "Fire",
        DocType.Gider => "Gider",
        _ => t.ToString()
    };

    /// <summary>Onayda cari hareketi üreten (cari zorunlu) tipler: alış/satış faturası ve iade faturaları.</summary>
    public static bool RunsCari(this DocType t) =>
        t is DocType.AlisFatura or DocType.SatisFatura or DocType.AlisIadeFatura or DocType.SatisIadeFatura;

    /// <summary>
    /// Onayda (Post) stok hareketi üreten ticari tipler: irsaliyeler, faturalar, iade faturaları ve fire.
    /// Sipariş stok oynatmaz; depo transferi ve sayımın kendi onay akışları vardır.
    /// </summary>
    public static bool RunsStock(this DocType t) => t.StockSign() != 0;

    /// <summary>Stok yönü: +1 giriş (alış, satış iadesi), -1 çıkış (satış, alış iadesi, fire), 0 stok oynamaz.</summary>
    public static int StockSign(this DocType t) => t switch
    {
        DocType.AlisIrsaliye or DocType.AlisFatura or DocType.SatisIadeFatura => 1,
        DocType.SatisIrsaliye or DocType.SatisFatura or DocType.AlisIadeFatura or DocType.Fire => -1,
        _ => 0
    };

    /// <summary>Cari seçimi zorunlu tipler: sipariş, irsaliye, fatura ve iade faturaları (alış/satış).</summary>
    public static bool NeedsCustomer(this DocType t) => t is >= DocType.AlisSiparis and <= DocType.SatisIadeFatura;

    /// <summary>
    /// Dönüştürmenin kaynak tipi: sipariş → irsaliye → fatura. Kaynağı olmayan tiplerde null.
    /// </summary>
    public static DocType? SourceType(this DocType t) => t switch
    {
        DocType.AlisIrsaliye => DocType.AlisSiparis,
        DocType.SatisIrsaliye => DocType.SatisSiparis,
        DocType.AlisFatura => DocType.AlisIrsaliye,
        DocType.SatisFatura => DocType.SatisIrsaliye,
        _ => null
    };

    // ---------------- CodeSeriesType ----------------
    public static string ToTr(this CodeSeriesType t) => t switch
    {
        CodeSeriesType.Product => "Ürün",
        CodeSeriesType.Customer => "Cari",
        _ => ((DocType)(int)t).ToTr()
    };

    /// <summary>Seri tanımlanmamışsa oluşturulan varsayılan seri ön eki.</summary>
    public static string DefaultPrefix(this CodeSeriesType t) => t switch
    {
        CodeSeriesType.Product => "URN",
        CodeSeriesType.Customer => "CAR",
        CodeSeriesType.AlisSiparis => "ASP",
        CodeSeriesType.SatisSiparis => "SSP",
        CodeSeriesType.AlisIrsaliye => "AIR",
        CodeSeriesType.SatisIrsaliye => "SIR",
        CodeSeriesType.AlisFatura => "AFT",
        CodeSeriesType.SatisFatura => "SFT",
        CodeSeriesType.AlisIadeFatura => "AIF",
        CodeSeriesType.SatisIadeFatura => "SIF",
        CodeSeriesType.DepoTransfer => "DTR",
        CodeSeriesType.Sayim => "SYM",
        CodeSeriesType.Fire => "FIR",
        CodeSeriesType.Gider => "GDR",
        _ => ""
    };

    // ---------------- FinanceScope ----------------
    public static string ToTr(this FinanceScope s) => s switch
    {
        FinanceScope.Sube => "Şube",
        FinanceScope.Kiosk => "Kiosk",
        _ => s.ToString()
    };

    // ---------------- CariDocType ----------------
    public static string ToTr(this CariDocType t) => t switch
    {
        CariDocType.Acilis => "Açılış",
        CariDocType.SatisFaturasi => "Satış Faturası",
        CariDocType.AlisFaturasi => "Alış Faturası",
        CariDocType.SatisIadeFaturasi => "Satış İade Faturası",
        CariDocType.AlisIadeFaturasi => "Alış İade Faturası",
        CariDocType.Tahsilat => "Tahsilat",
        CariDocType.Odeme => "Ödeme",
        CariDocType.Cek => "Çek",
        CariDocType.Senet => "Senet",
        CariDocType.Manuel => "Manuel",
        _ => t.ToString()
    };

    // ---------------- CampaignType ----------------
    public static string ToTr(this CampaignType t) => t switch
    {
        CampaignType.TumSiparisYuzde => "Tüm Sipariş (%)",
        CampaignType.TumSiparisTutar => "Tüm Sipariş (Tutar)",
        CampaignType.KategoriYuzde => "Kategori (%)",
        CampaignType.UrunYuzde => "Ürün (%)",
        CampaignType.MinTutarYuzde => "Min. Tutar Üstü (%)",
        CampaignType.MinTutarTutar => "Min. Tutar Üstü (Tutar)",
        CampaignType.XAlYOde => "X Al Y Öde",
        CampaignType.Hediye => "Hediye Ürün",
        _ => t.ToString()
    };

    // ---------------- VatType ----------------
    public static string ToTr(this VatType t) => t switch
    {
        VatType.Alis => "Alış",
        VatType.Satis => "Satış",
        VatType.Iade => "İade",
        _ => t.ToString()
    };

    // ---------------- LeaveType ----------------
    public static string ToTr(this LeaveType t) => t switch
    {
        LeaveType.Yillik => "Yıllık İzin",
        LeaveType.Ucretsiz => "Ücretsiz İzin",
        LeaveType.Hastalik => "Hastalık İzni",
        LeaveType.Mazeret => "Mazeret İzni",
        LeaveType.Diger => "Diğer",
        _ => t.ToString()
    };

    // ---------------- CheckStatus ----------------
    public static string ToTr(this CheckStatus s) => s switch
    {
        CheckStatus.Portfoyde => "Portföyde",
        CheckStatus.Tahsilde => "Tahsilde",
        CheckStatus.Tahsil => "Tahsil Edildi",
        CheckStatus.Ciro => "Ciro Edildi",
        CheckStatus.Karsiliksiz => "Karşılıksız",
        CheckStatus.Odendi => "Ödendi",
        _ => s.ToString()
    };

    // ---------------- DeliveryPlatform ----------------
    public static string ToTr(this DeliveryPlatform p) => p switch
    {
        DeliveryPlatform.Telefon => "Telefon",
        DeliveryPlatform.GelAl => "Gel Al",
        DeliveryPlatform.Trendyol => "Trendyol",
        DeliveryPlatform.Getir => "Getir",
        DeliveryPlatform.YemekSepeti => "Yemeksepeti",
        DeliveryPlatform.Migros => "Migros",
        DeliveryPlatform.Diger => "Diğer",
        _ => p.ToString()
    };

    // ---------------- TrackingType ----------------
    public static string ToTr(this TrackingType t) => t switch
    {
        TrackingType.Yok => "Takip Yok",
        TrackingType.Parti => "Parti (Parti No + SKT)",
        TrackingType.PartiLot => "Parti + Lot (+ SKT)",
        TrackingType.Seri => "Seri No",
        TrackingType.RenkBeden => "Renk / Beden",
        _ => t.ToString()
    };

    // ---------------- EInvoiceProvider / EInvoiceType ----------------
    public static string ToTr(this EInvoiceProvider p) => p switch
    {
        EInvoiceProvider.Yok => "Yok",
        EInvoiceProvider.EDM => "EDM",
        EInvoiceProvider.Uyumsoft => "Uyumsoft",
        _ => p.ToString()
    };

    /// <summary>
    /// Label for the e-invoice kind: Yok stays Yok, EArsiv becomes e-Arşiv and EFatura becomes
    /// e-Fatura. Any other value, such as an undefined number cast to the enum, falls back to
    /// ToString and so shows as its digits.
    /// </summary>
    public static string ToTr(this EInvoiceType t) => t switch
    {
        EInvoiceType.Yok => "Yok",
        EInvoiceType.EArsiv => "e-Arşiv",
        EInvoiceType.EFatura => "e-Fatura",
        _ => t.ToString()
    };

    // ---------------- AiProviderType ----------------
    public static string ToTr(this AiProviderType p) => p switch
    {
        AiProviderType.Local => "Yerel",
        AiProviderType.Claude => "Claude (Anthropic)",
        AiProviderType.OpenAI => "OpenAI",
        AiProviderType.Custom => "Özel (OpenAI uyumlu)",
        _ => p.ToString()
    };

    // ---------------- OrderLineStatus ----------------
    public static string ToTr(this OrderLineStatus s) => s switch
    {
        OrderLineStatus.Beklemede => "Beklemede",
        OrderLineStatus.MutfagaGonderildi => "Mutfağa Gönderildi",
        OrderLineStatus.Hazir => "Hazır",
        OrderLineStatus.Teslim => "Teslim Edildi",
        OrderLineStatus.Iptal => "İptal",
        OrderLineStatus.Hazirlaniyor => "Hazırlanıyor",
        _ => s.ToString()
    };
    // ---------------- CheckNoteKind / CheckDirection ----------------
    public static string ToTr(this CheckNoteKind k) => k switch
    {
        CheckNoteKind.Cek => "Çek",
        CheckNoteKind.Senet => "Senet",
        _ => k.ToString()
    };

    /// <summary>
    /// Label that CheckNote.DirectionText shows: Alinan becomes Alınan and Verilen stays Verilen.
    /// Any other value shows its enum name or number through ToString.
    /// </summary>
    public static string ToTr(this CheckDirection d) => d switch
    {
        CheckDirection.Alinan => "Alınan",
        CheckDirection.Verilen => "Verilen",
        _ => d.ToString()
    };

    // ---------------- ExpensePayKind ----------------
    public static string ToTr(this ExpensePayKind k) => k switch
    {
        ExpensePayKind.Kasa => "Kasa",
        ExpensePayKind.Banka => "Banka",
        _ => k.ToString()
    };

    // ---------------- StockMovementType ----------------
    public static string ToTr(this StockMovementType t) => t switch
    {
        StockMovementType.Satis => "Satış",
        StockMovementType.SatisIptal => "Satış İptal",
        StockMovementType.Giris => "Giriş",
        StockMovementType.Cikis => "Çıkış",
        StockMovementType.Sayim => "Sayım",
        StockMovementType.Transfer => "Transfer",
        StockMovementType.Uretim => "Üretim (reçete)",
        StockMovementType.Fire => "Fire",
        _ => t.ToString()
    };

    // ---------------- StationType ----------------
    public static string ToLabel(this StationType s) => s switch
    {
        StationType.Mutfak => "Mutfak",
        StationType.Bar => "Bar",
        _ => s.ToString()
    };
}
