namespace SellaNor.Models;

public class ReceiptKdv
{
    public decimal Matrah { get; set; }
    public decimal Rate { get; set; }
    public decimal Tax { get; set; }
}
