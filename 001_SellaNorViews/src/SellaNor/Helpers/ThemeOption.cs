namespace SellaNor.Helpers;

/// <summary>Tema seçim listesindeki bir satır.</summary>
public record ThemeOption(AppTheme Value, string Label)
{
    public override string ToString() => Label;
}
