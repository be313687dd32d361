namespace SellaNor.Models;

/// <summary>Gönderim sonucu: ETTN ve fatura numarası ya da hata mesajı.</summary>
public class EInvoiceResult
{
    public bool Success { get; set; }
    public string Ettn { get; set; } = "";
    public string InvoiceNo { get; set; } = "";
    public string Message { get; set; } = "";
}
