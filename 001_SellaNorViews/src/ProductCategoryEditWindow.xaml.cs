/*
 * Dialog for creating or editing a product category. It fills the fields from an existing
 * category, lets the user pick or remove an image held as raw bytes, and on save validates the
 * inputs, copies them onto the category and passes it to ProductCategoryService with the current
 * session user. The picker, the preview and the save all share _imageBytes, and DialogResult tells
 * the caller whether the save succeeded.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

public partial class ProductCategoryEditWindow : Window
{
    private readonly ProductCategoryService _service = new();
    private readonly ProductCategory _category;
    private byte[]? _imageBytes;

    public ProductCategoryEditWindow(ProductCategory? existing = null)
    {
        InitializeComponent();
        // With an existing category the window edits that same instance, so the caller's object
        // holds the new values after a save attempt, even one that fails.
        _category = existing ?? new ProductCategory();

        if (existing != null)
        {
            TitleText.Text = $"Kategori · {existing.Code}";
            CodeBox.Text = existing.Code;
            NameBox.Text = existing.Name;
            ActiveCheck.IsChecked = existing.IsActive;
            _imageBytes = _service.GetImage(existing.Id);
            ShowPreview(_imageBytes);
        }

        Loaded += (_, _) => CodeBox.Focus();
    }

    // --- Image handling ------------------------------------------------
    private void Pick_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Kategori Resmi Seç",
            Filter = "Resim Dosyaları|*.png;*.jpg;*.jpeg;*.bmp;*.gif|Tüm Dosyalar|*.*"
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // If reading fails, the earlier image bytes and preview are kept.
            _imageBytes = File.ReadAllBytes(dlg.FileName);
            ShowPreview(_imageBytes);
        }
        catch (Exception ex) { ShowError("Resim yüklenemedi: " + ex.Message); }
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        _imageBytes = null;
        ShowPreview(null);
    }

    private void ShowPreview(byte[]? bytes)
    {
        // Null and zero-length arrays both show the placeholder text.
        if (bytes is { Length: > 0 })
        {
            var bmp = new BitmapImage();
            using var ms = new MemoryStream(bytes);
            bmp.BeginInit();
            // OnLoad decodes the whole stream in EndInit, which is needed because the MemoryStream
            // is disposed when this block ends.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.StreamSource = ms;
            bmp.EndInit();
            bmp.Freeze();
            PreviewImage.Source = bmp;
            PreviewImage.Visibility = Visibility.Visible;
            NoImageText.Visibility = Visibility.Collapsed;
        }
        else
        {
            PreviewImage.Source = null;
            PreviewImage.Visibility = Visibility.Collapsed;
            NoImageText.Visibility = Visibility.Visible;
        }
    }

    // --- Save ----------------------------------------------------------
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        HideError();
        // The check runs on the normalized code, so input that normalizes to nothing is rejected,
        // while the raw text is what gets stored.
        if (CodeHelper.Normalize(CodeBox.Text).Length == 0) { ShowError("Geçerli bir kod giriniz."); return; }
        if (string.IsNullOrWhiteSpace(NameBox.Text)) { ShowError("Kategori adını giriniz."); return; }

        _category.Code = CodeBox.Text;
        _category.Name = NameBox.Text.Trim();
        _category.IsActive = ActiveCheck.IsChecked == true;
        // A null here carries a removal from Remove_Click into the save.
        _category.Image = _imageBytes;

        try
        {
            // Disabling blocks a second click during the save, and the finally block re-enables it
            // whether the save succeeds or fails.
            SaveButton.IsEnabled = false;
            _service.Save(_category, Session.CurrentUserId);
            DialogResult = true;
            Close();
        }
        catch (Exception ex) { ShowError(ex.Message); }
        finally { SaveButton.IsEnabled = true; }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

    private void ShowError(string m)
    {
        ErrorText.Text = m;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void HideError() => ErrorText.Visibility = Visibility.Collapsed;

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove only works while the left button is held, hence the check.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
