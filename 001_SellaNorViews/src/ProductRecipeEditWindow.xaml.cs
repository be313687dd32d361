/*
 * Runs a modal dialog for one recipe line: the user picks a component product, a quantity and an
 * optional unit, and on save the dialog returns them as a ProductRecipe in Result. The constructor
 * fills both combo boxes and, when editing, preselects the existing values. Save_Click validates
 * the input, builds Result and closes with DialogResult true. Cancel closes with false and leaves
 * Result null.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

public partial class ProductRecipeEditWindow : Window
{
    private static readonly CultureInfo Tr = new("tr-TR");

    public ProductRecipe? Result { get; private set; }

    public ProductRecipeEditWindow(int currentProductId, ProductRecipe? existing = null)
    {
        InitializeComponent();
        // The product being edited is left out of the list, so it cannot be chosen as its own
        // component.
        ProductCombo.ItemsSource = new ProductService().GetAll(false)
            .Where(p => p.Id != currentProductId)
            .Select(p => new ComboItem(p.Id, p.Name + " (" + p.Code + ")")).ToList();
        // The entry with id 0 stands for "no unit", and Save_Click turns it into a null UnitId.
        var list = new List<ComboItem> { new(0, "(birim yok)") };
        list.AddRange(new MainUnitService().GetAll(false).Select(u => new ComboItem(u.Id, u.Display)));
        UnitCombo.ItemsSource = list;
        UnitCombo.SelectedValue = 0;

        if (existing != null)
        {
            ProductCombo.SelectedValue = existing.ComponentProductId;
            QtyBox.Text = existing.Quantity.ToString("0.##", Tr);
            // A null UnitId selects the id 0 "no unit" entry.
            UnitCombo.SelectedValue = existing.UnitId ?? 0;
        }
        Loaded += (_, _) => ProductCombo.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        HideError();
        if (ProductCombo.SelectedValue is not int pid || pid == 0)
        {
            ShowError("Bileşen ürün seçiniz."); return;
        }
        // Dots become commas because tr-TR uses the comma as its decimal separator, so "2.5"
        // parses as 2.5; zero and negative amounts are rejected.
        if (!decimal.TryParse(QtyBox.Text.Trim().Replace('.', ','), NumberStyles.Any, Tr, out var qty) || qty <= 0)
        {
            ShowError("Geçerli bir miktar giriniz."); return;
        }
        // No selection or the id 0 entry gives null.
        int? uid = UnitCombo.SelectedValue is int un && un > 0 ? un : null;

        Result = new ProductRecipe
        {
            ComponentProductId = pid,
            ComponentName = (ProductCombo.SelectedItem as ComboItem)?.Text,
            Quantity = qty,
            UnitId = uid,
            UnitName = uid.HasValue ? (UnitCombo.SelectedItem as ComboItem)?.Text : null
        };
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ShowError(string m)
    {
        ErrorText.Text = m;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void HideError() => ErrorText.Visibility = Visibility.Collapsed;

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove may only be called while the left button is held down.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }
}
