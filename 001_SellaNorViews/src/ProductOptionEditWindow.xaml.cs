/*
 * Provides a dialog that creates or edits a product option, plus small view-model types for
 * category checkboxes, combo items and image thumbnails. The window fills its boxes from an
 * existing option, checks the input on save, and replaces Result with a newly built option. That
 * new option keeps the earlier Id and SortOrder, or uses 0 for a new one.
 */
using SellaNor.Models;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace SellaNor.Views;

public class CategoryCheckItem
{
    public int Id { get; set; }
    public bool IsSelected { get; set; }
    public string Name { get; set; } = string.Empty;
}

public record ComboItem(int Value, string Text)
{
    // The combo boxes' XAML reads the value as Id and the caption as Name or Display.
    public int Id => Value;
    public string Name => Text;
    public string Display => Text;
    public override string ToString() => Text;
}

public class ProductImageVM
{
    public byte[] Bytes { get; }
    public bool IsMain { get; set; }
    public ImageSource? Preview { get; }

    public ProductImageVM(byte[] bytes)
    {
        Bytes = bytes;
        // Any decoding failure leaves Preview null instead of throwing, while Bytes still holds
        // the raw data.
        try
        {
            var bi = new System.Windows.Media.Imaging.BitmapImage();
            using var ms = new System.IO.MemoryStream(bytes);
            bi.BeginInit();
            bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // Decoding at 180 pixels wide keeps thumbnails small. OnLoad reads the whole stream
            // during EndInit, so the stream can be disposed afterwards, and Freeze makes the image
            // usable from other threads.
            bi.DecodePixelWidth = 180;
            bi.StreamSource = ms;
            bi.EndInit();
            bi.Freeze();
            Preview = bi;
        }
        catch { Preview = null; }
    }
}

public partial class ProductOptionEditWindow : Window
{
    public ProductOption? Result { get; private set; }

    public ProductOptionEditWindow(ProductOption? existing = null)
    {
        InitializeComponent();
        if (existing is not null)
        {
            GroupBox.Text = existing.GroupName;
            NameBox.Text = existing.Name;
            // Invariant formatting with "0.##" writes 12.5 as "12.5" and 3 as "3", which the
            // invariant parse in Save_Click reads back.
            DeltaBox.Text = existing.PriceDelta.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            DefaultCheck.IsChecked = existing.IsDefault;
            // Keeping the existing option here lets Save_Click carry over its Id and SortOrder.
            Result = existing;
        }
        Loaded += (_, _) => GroupBox.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var group = GroupBox.Text.Trim();
        var name = NameBox.Text.Trim();
        if (group.Length == 0) { Err("Grup adı giriniz (ör. Boyut)."); return; }
        if (name.Length == 0) { Err("Seçenek adı giriniz (ör. Büyük)."); return; }
        // Commas become dots before the invariant parse, so "2,5" reads as 2.5, while an empty box
        // fails and shows the error.
        if (!decimal.TryParse(DeltaBox.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var delta))
        { Err("Fiyat farkı geçerli bir sayı olmalı (0 olabilir)."); return; }

        Result = new ProductOption
        {
            Id = Result?.Id ?? 0,
            GroupName = group, Name = name, PriceDelta = delta,
            IsDefault = DefaultCheck.IsChecked == true,
            SortOrder = Result?.SortOrder ?? 0
        };
        // Setting DialogResult closes a window opened with ShowDialog.
        DialogResult = true;
    }
    /// <summary>
    /// The message appears in ErrorText and the dialog stays open for correction.
    /// </summary>
    private void Err(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
}
