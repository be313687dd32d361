/*
 * Holds one kiosk cart line copied from a product when it is built. The product fields are fixed
 * after that, while quantity and note raise change notifications so bound views refresh when they
 * are edited.
 */
using System.ComponentModel;
using SellaNor.Models;

namespace SellaNor.Views;

/// <summary>Kiosk sepetindeki bir satır.</summary>
public class KioskCartItem : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public KioskCartItem(PosProduct p)
    {
        ProductId = p.Id;
        Name = p.Name;
        Price = p.Price;
        TaxRate = p.TaxRate;
    }

    public int ProductId { get; }
    public string Name { get; }
    public decimal Price { get; }
    public decimal TaxRate { get; }

    /// <summary>
    /// A new line starts at quantity 1. The setter accepts any value without checking it.
    /// </summary>
    private decimal _qty = 1;
    public decimal Qty
    {
        get => _qty;
        set { _qty = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Qty))); }
    }

    private string _note = "";
    public string Note
    {
        get => _note;
        set { _note = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Note))); }
    }
}
