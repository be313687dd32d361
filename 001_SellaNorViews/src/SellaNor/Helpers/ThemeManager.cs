/*
 * Switches the app among three themes by replacing entries in the application's merged resource
 * dictionaries, and stores the choice through LoginPreferences. Apply puts the palette into slot 0
 * and, when at least three dictionaries are merged, puts the control-template dictionary into slot
 * 2, then records Current. LoadSaved falls back to Dark when the stored name doesn't parse.
 * ChangeAndSave applies the theme before saving it.
 */
using System;
using System.Linq;
using System.Windows;

namespace SellaNor.Helpers;

/// <summary>Uygulama teması: Koyu / Açık / Okyanus.</summary>
public enum AppTheme { Dark, Light, Ocean }

public static class ThemeManager
{
    public static AppTheme Current { get; private set; } = AppTheme.Dark;

    private static readonly System.Collections.Generic.Dictionary<AppTheme, (string ThemeUri, string Label)> Map = new()
    {
        [AppTheme.Dark] = ("Themes/DarkTheme.xaml", "Koyu"),
        [AppTheme.Light] = ("Themes/LightTheme.xaml", "Açık"),
        [AppTheme.Ocean] = ("Themes/OceanTheme.xaml", "Okyanus"),
    };

    /// <summary>
    /// A new list is built on every read, one ThemeOption per Map entry.
    /// </summary>
    public static System.Collections.Generic.List<ThemeOption> Options =>
        [.. Map.Select(kv => new ThemeOption(kv.Key, kv.Value.Label))];

    private static Uri Pack(string rel) => new("pack://application:,,,/SellaNor;component/" + rel);

    public static void Apply(AppTheme theme)
    {
        // Slot 0 must already exist; replacing by index keeps every other merged dictionary at its
        // position.
        var merged = Application.Current.Resources.MergedDictionaries;

        // renk paleti: slot 0
        merged[0] = new ResourceDictionary { Source = Pack(Map[theme].ThemeUri) };

        // görsel şablon: slot 2 (koyu temada PosDarkTheme, diğerlerinde PosTheme)
        if (merged.Count > 2)
            merged[2] = new ResourceDictionary
            {
                Source = Pack(theme == AppTheme.Dark ? "Themes/PosDarkTheme.xaml" : "Themes/PosTheme.xaml")
            };

        Current = theme;
    }

    public static void LoadSaved()
    {
        var pref = LoginPreferences.Load();
        // A null or unknown stored name fails TryParse and yields Dark.
        Apply(Enum.TryParse(pref.Theme, out AppTheme t) ? t : AppTheme.Dark);
    }

    public static void ChangeAndSave(AppTheme theme)
    {
        Apply(theme);
        var pref = LoginPreferences.Load();
        pref.Theme = theme.ToString();
        pref.Save();
    }
}
