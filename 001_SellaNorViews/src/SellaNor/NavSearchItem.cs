namespace SellaNor;

/// <summary>Menü aramasında bir sonuç: simge, ad, grup ve seçilince yapılacak iş.</summary>
public class NavSearchItem
{
    public string Icon { get; set; } = "";
    public string Label { get; set; } = "";
    public string Group { get; set; } = "";
    public Action Go { get; set; } = () => { };

    public override string ToString() => $"{Icon}  {Label}  ·  {Group}";
}
