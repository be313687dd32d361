/*
 * Pairs an order line with a selection flag that starts out selected and tells bound views each
 * time it is set.
 */
using System.ComponentModel;
using SellaNor.Models;

namespace SellaNor.Views;

/// <summary>OrderLine + Seçili durumu.</summary>
public class PayLineVM : INotifyPropertyChanged
{
    public OrderLine Line { get; }
    public bool IsSelected
    {
        get => _selected;
        // Raises the event on every assignment, even when the value is unchanged.
        set { _selected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
    }
    private bool _selected = true;

    public PayLineVM(OrderLine line) { Line = line; }

    public event PropertyChangedEventHandler? PropertyChanged;
}
