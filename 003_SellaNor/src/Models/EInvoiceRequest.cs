namespace SellaNor.Models;

/// <summary>Sağlayıcıya gönderilecek fatura: alıcı, satırlar ve KDV dahil toplamlar.</summary>
public class EInvoiceRequest
{
    /// <summary>Alıcının vergi numarası yoksa e-Arşiv, varsa e-Fatura.</summary>
    public bool IsEArsiv { get; set; }
    public string CustomerName { get; set; } = "";
    public string? TaxNumber { get; set; }
    public string? TaxOffice { get; set; }
    public string? Address { get; set; }
    public DateTime Date { get; set; }
    public List<EInvoiceLine> Lines { get; set; } = new();
    public decimal MatrahTotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal GrandTotal { get; set; }
}

/// <summary>Fatura satırı; LineTotal KDV dahil satır tutarı.</summary>
public class EInvoiceLine
{
    public string Name { get; set; } = "";
    public decimal Qty { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal TaxRate { get; set; }
    public decimal LineTotal { get; set; }
}
