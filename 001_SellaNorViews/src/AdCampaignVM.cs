/*
 * Wraps a Campaign for data binding, passing its name and value text through read-only, while
 * IsEligible, IsApplied and StatusText raise PropertyChanged on every set, even when the new value
 * equals the old one.
 */
using System.ComponentModel;
using SellaNor.Models;

namespace SellaNor.Views;

public class AdCampaignVM : INotifyPropertyChanged
{
    public Campaign Camp { get; }
    bool _eligible;
    public bool IsEligible { get => _eligible; set { _eligible = value; OnCh(nameof(IsEligible)); } }
    bool _applied;
    public bool IsApplied { get => _applied; set { _applied = value; OnCh(nameof(IsApplied)); } }
    private string _status = "";
    public string StatusText { get => _status; set { _status = value; OnCh(nameof(StatusText)); } }

    public AdCampaignVM(Campaign c) { Camp = c; }
    public string Name => Camp.Name;
    public string ShortText => Camp.ValueText;

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// The event carries only the property name, and nothing is raised while no handler is
    /// attached.
    /// </summary>
    void OnCh(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
