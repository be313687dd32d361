/*
 * Maps any bound value's text to one brush from a fixed eight-entry palette using a deterministic
 * string hash. The same name always gets the same colour.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace SellaNor.Helpers
{
    /// <summary>
    /// Grup adından stabil bir vurgu rengi üretir (hash): Pizza/İçecek/Tatlı her zaman aynı renk.
    /// </summary>
    public class CategoryColorConverter : IValueConverter
    {
        private static readonly Color[] Palette = new[]
        {
            (Color)ColorConverter.ConvertFromString("#4F9DDE"),
            (Color)ColorConverter.ConvertFromString("#5DBB7E"),
            (Color)ColorConverter.ConvertFromString("#C77DD6"),
            (Color)ColorConverter.ConvertFromString("#E0A458"),
            (Color)ColorConverter.ConvertFromString("#E07A7A"),
            (Color)ColorConverter.ConvertFromString("#46C9C3"),
            (Color)ColorConverter.ConvertFromString("#E8923E"),
            (Color)ColorConverter.ConvertFromString("#8E97E8"),
        };

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            var name = (value?.ToString() ?? "");
            unchecked
            {
                int hash = 0;
                // Multiplying by 31 may overflow, which unchecked allows. Masking with
                // int.MaxValue keeps the hash non-negative, so the modulo is a valid index.
                // Example: "A" gives 65, and 65 % 8 = 1, the second entry. Null or empty text
                // gives 0, the first entry.
                foreach (var c in name) hash = (hash * 31 + c) & int.MaxValue;
                return new SolidColorBrush(Palette[hash % Palette.Length]);
            }
        }

        /// <summary>
        /// Updates from the target back to the source are ignored.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
