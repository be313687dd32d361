/*
 * A WPF dialog that edits one product along with its images, descriptions, units, barcodes,
 * prices, recipe lines, options and per-branch consumption settings. The constructor loads these
 * into private in-memory lists and binds each one to its grid. Every Add, Edit and Remove handler
 * changes a list and then calls the matching Refresh method, or opens a child dialog and copies
 * its result into the list. Save copies the form fields onto the product and hands every list to
 * ProductService.Save in a single call. After that it advances the product code series only when a
 * new product kept the suggested code.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

public partial class ProductEditWindow : Window
{
    /// <summary>
    /// Each window builds its own service instances. _codeSeries is used twice: it suggests a code
    /// for a new product and advances the series after a successful save.
    /// </summary>
    private readonly ProductService _service = new();
    private readonly MainUnitService _unitService = new();
    private readonly TaxGroupService _taxService = new();
    private readonly ProductCategoryService _categoryService = new();
    private readonly CodeSeriesService _codeSeries = new();
    /// <summary>
    /// Either the caller's product or a new one whose Id is 0. Id 0 is what marks an unsaved
    /// product in SavedId, AddRecipe_Click and Save_Click.
    /// </summary>
    private readonly Product _product;
    /// <summary>
    /// Not readonly, because LoadCategories replaces the whole list each time it rebuilds the
    /// checkboxes.
    /// </summary>
    private List<CategoryCheckItem> _categories = new();
    private readonly List<ProductImageVM> _images = new();
    /// <summary>
    /// The only ObservableCollection here. It is bound once in the constructor, so adds and removes
    /// appear in DescList without a Refresh call.
    /// </summary>
    private readonly ObservableCollection<ProductDescription> _descriptions = new();
    private readonly List<ProductUnit> _units = new();
    private readonly List<ProductBarcode> _barcodes = new();
    private readonly List<ProductPrice> _prices = new();
    private readonly List<ProductRecipe> _recipe = new();
    private readonly List<ProductOption> _options = new();
    private readonly List<ProductBranchConsume> _consume = new();
    /// <summary>
    /// Loaded once in the constructor and filtered by branch in memory whenever the branch combo
    /// changes.
    /// </summary>
    private List<Warehouse> _allWarehouses = new();

    /// <summary>
    /// Callers can read this after the dialog closes. It stays null while _product.Id is still 0.
    /// </summary>
    public int? SavedId => _product.Id != 0 ? _product.Id : null;

    public ProductEditWindow(Product? existing = null)
    {
        InitializeComponent();
        // An existing product is edited in place, not copied. Save_Click writes the form fields
        // onto this same object before the service call.
        _product = existing ?? new Product();
        DescList.ItemsSource = _descriptions;

        // GELİŞME 3: dinamik birebir seçiciler 
        UnitPicker.Configure(() => _unitService.GetAll(), () => AddUnit(), _product.MainUnitId);
        // All three tax pickers share the same loader and the same AddTaxGroup quick-add dialog.
        SalesTaxPicker.Configure(() => _taxService.GetAll(), () => AddTaxGroup(), _product.SalesTaxGroupId);
        PurchaseTaxPicker.Configure(() => _taxService.GetAll(), () => AddTaxGroup(), _product.PurchaseTaxGroupId);
        ReturnTaxPicker.Configure(() => _taxService.GetAll(), () => AddTaxGroup(), _product.ReturnTaxGroupId);

        // GELİŞME 4: stok takip tipi — statik enum 
        TrackingCombo.ItemsSource = Enum.GetValues<TrackingType>()
            .Select(t => new ComboItem((int)t, t.ToTr())).ToList();
        // Items carry the enum's int value, so SelectedValue is an int here and Save_Click casts
        // it back.
        TrackingCombo.SelectedValue = (int)_product.TrackingType;

        // Runs before the existing-product block. Check states come only from
        // _product.CategoryIds.
        LoadCategories();

        if (existing != null)
        {
            TitleText.Text = "Ürün · " + existing.Code;
            CodeBox.Text = existing.Code;
            NameBox.Text = existing.Name;
            DescBox.Text = existing.Description;
            ActiveCheck.IsChecked = existing.IsActive;
            SpicyCheck.IsChecked = existing.IsSpicy;

            // Stored bytes are wrapped in view models that keep the IsMain flag for the image
            // list.
            foreach (var img in _service.GetImages(existing.Id))
                _images.Add(new ProductImageVM(img.Image) { IsMain = img.IsMain });
            RefreshImages();
            foreach (var d in _service.GetDescriptions(existing.Id)) _descriptions.Add(d);
            _units.AddRange(_service.GetUnits(existing.Id));
            _barcodes.AddRange(_service.GetBarcodes(existing.Id));
            _prices.AddRange(_service.GetPrices(existing.Id));
            _recipe.AddRange(_service.GetRecipe(existing.Id));
            _options.AddRange(_service.GetOptions(existing.Id));
        }

        // şube-bazlı tüketim
        _consume.AddRange(_service.GetConsumeSettings(_product.Id));
        _allWarehouses = new WarehouseService().GetAll();
        // Branches come from the current company. When there is no current company, 0 is passed as
        // the company id.
        ConsumeBranchCombo.ItemsSource = new BranchService()
            .GetByCompany(Session.CurrentCompany?.Id ?? 0).Select(b => new ComboItem(b.Id, b.Display)).ToList();

        // GELİŞME 2: yeni ürün — kod serisinden öner 
        if (existing == null) { var next = _codeSeries.PeekNext(CodeSeriesType.Product); if (next != null) CodeBox.Text = next; }

        // Grids are bound only after every list has been filled from the service.
        RefreshUnits();
        RefreshBarcodes();
        RefreshPrices();
        RefreshRecipe();
        RefreshOptions();
        RefreshConsume();

        Loaded += (_, _) => CodeBox.Focus();
    }

    private void RefreshConsume()
    {
        // Setting null first makes the grid re-read the same List instance. List<T> raises no
        // change notifications, so reassigning the same reference alone would leave the grid
        // stale. Every Refresh method below relies on this.
        ConsumeGrid.ItemsSource = null;
        ConsumeGrid.ItemsSource = _consume;
    }

    private void ConsumeBranch_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Only warehouses whose BranchId matches the selected branch are offered. Clearing the
        // branch clears the warehouse choices too.
        if (ConsumeBranchCombo.SelectedValue is int bId)
            ConsumeWarehouseCombo.ItemsSource = _allWarehouses.Where(w => w.BranchId == bId)
                .Select(w => new ComboItem(w.Id, w.Display)).ToList();
        else ConsumeWarehouseCombo.ItemsSource = null;
    }

    private void AssignConsume_Click(object sender, RoutedEventArgs e)
    {
        // Both a branch and one of its warehouses must be chosen before anything changes.
        if (ConsumeBranchCombo.SelectedValue is not int bId) { ShowError("Şube seçin."); return; }
        if (ConsumeWarehouseCombo.SelectedValue is not int whId) { ShowError("Bu şubeye ait bir depo seçin."); return; }
        HideError();
        // Keeps at most one row per branch: an existing row is updated, otherwise a new one is
        // added. Example: assigning warehouse 7 and then warehouse 9 to branch 2 leaves a single
        // row pointing at 9.
        var c = _consume.FirstOrDefault(x => x.BranchId == bId);
        // BranchName is taken from the combo's display text, so the grid can show it without
        // another lookup.
        if (c == null) { c = new ProductBranchConsume { BranchId = bId, BranchName = (ConsumeBranchCombo.SelectedItem as ComboItem)?.Text ?? "" }; _consume.Add(c); }
        c.ConsumeWarehouseId = whId;
        c.WarehouseName = (ConsumeWarehouseCombo.SelectedItem as ComboItem)?.Text;
        RefreshConsume();
    }

    private void RefreshRecipe()
    {
        RecipeGrid.ItemsSource = null;
        RecipeGrid.ItemsSource = _recipe;
    }

    // GELİŞME: üretim / reçete (BOM) 
    private void AddRecipe_Click(object sender, RoutedEventArgs e)
    {
        // For a new product this passes Id 0.
        var dlg = new ProductRecipeEditWindow(_product.Id) { Owner = this };
        if (dlg.ShowDialog() == true && dlg.Result != null) { _recipe.Add(dlg.Result); RefreshRecipe(); }
    }

    private void EditRecipe_Click(object sender, RoutedEventArgs e)
    {
        if (RecipeGrid.SelectedItem is not ProductRecipe r) { ShowError("Önce bir bileşen seçin."); return; }
        // The index is taken before the dialog opens so the result replaces the row in place and
        // the order is kept.
        var i = _recipe.IndexOf(r);
        var dlg = new ProductRecipeEditWindow(_product.Id, r) { Owner = this };
        if (dlg.ShowDialog() == true && dlg.Result != null) { _recipe[i] = dlg.Result; RefreshRecipe(); }
    }

    private void RemoveRecipe_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected this silently does nothing, unlike the Edit handlers.
        if (RecipeGrid.SelectedItem is ProductRecipe r) { _recipe.Remove(r); RefreshRecipe(); }
    }

    // GELİŞME: çoklu müşteri fiyatları 
    private void RefreshPrices()
    {
        PricesGrid.ItemsSource = null;
        PricesGrid.ItemsSource = _prices;
    }

    /// <summary>
    /// Ana birim seçilmiş ama henüz ürün birimlerine eklenmediyse otomatik ekler.
    /// </summary>
    private bool EnsureUnitForPricing()
    {
        // Any existing unit is enough, even if none of them is marked as main.
        if (_units.Count > 0) return true;

        // With no units yet, the main unit chosen in UnitPicker is used to create one.
        var mainUnitId = UnitPicker.SelectedValue;
        if (!mainUnitId.HasValue)
        {
            ShowError("Önce yukarıdan bir ANA BİRİM seçin (ör. Adet). Fiyat ve barkod birime bağlıdır.");
            return false;
        }

        // _units boş → ana birimden otomatik ekle (form Kaydet'e basmadan önce geçici in-memory liste)
        var u = _unitService.GetAll().FirstOrDefault(x => x.Id == mainUnitId.Value);
        // Factors of 1 because the main unit converts to itself.
        _units.Add(new ProductUnit
        {
            UnitId = mainUnitId.Value,
            UnitName = u?.Name,
            IsMainUnit = true,
            ConversionFactor1 = 1,
            ConversionFactor2 = 1
        });
        // The new unit row is added in memory only; nothing is stored until Save_Click.
        RefreshUnits();
        return true;
    }

    private void AddPrice_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureUnitForPricing()) return;
        // The dialog receives the shared _units list and the product name. Results may hold
        // several prices, and all of them are appended.
        var dlg = new ProductPriceEditWindow(_units, NameBox.Text) { Owner = this };
        if (dlg.ShowDialog() == true && dlg.Results.Count > 0) { _prices.AddRange(dlg.Results); RefreshPrices(); }
    }

    private void EditPrice_Click(object sender, RoutedEventArgs e)
    {
        if (PricesGrid.SelectedItem is not ProductPrice p) { ShowError("Önce bir fiyat seçin."); return; }
        var dlg = new ProductPriceEditWindow(_units, NameBox.Text, p) { Owner = this };
        if (dlg.ShowDialog() == true && dlg.Results.Count > 0)
        {  
            // The original row is removed and the results are appended. An edited price therefore
            // moves to the end of the grid and may become several rows.
            _prices.Remove(p);
            _prices.AddRange(dlg.Results);
            RefreshPrices();
        }
    }

    private void RemovePrice_Click(object sender, RoutedEventArgs e)
    {
        if (PricesGrid.SelectedItem is ProductPrice p) { _prices.Remove(p); RefreshPrices(); }
    }

    private void RefreshOptions()
    {
        OptionsGrid.ItemsSource = null;
        OptionsGrid.ItemsSource = _options;
    }

    private void AddOption_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new ProductOptionEditWindow { Owner = this };
        if (dlg.ShowDialog() == true && dlg.Result != null) { _options.Add(dlg.Result); RefreshOptions(); }
    }

    private void EditOption_Click(object sender, RoutedEventArgs e)
    {
        if (OptionsGrid.SelectedItem is not ProductOption o) { ShowError("Önce bir seçenek seçin."); return; }
        // The index is captured before the dialog so the result goes back into the same position.
        var idx = _options.IndexOf(o);
        var dlg = new ProductOptionEditWindow(o) { Owner = this };
        if (dlg.ShowDialog() == true && dlg.Result != null) { _options[idx] = dlg.Result; RefreshOptions(); }
    }

    private void RemoveOption_Click(object sender, RoutedEventArgs e)
    {
        if (OptionsGrid.SelectedItem is ProductOption o) { _options.Remove(o); RefreshOptions(); }
    }

    private void RefreshUnits()
    {
        UnitsGrid.ItemsSource = null;
        UnitsGrid.ItemsSource = _units;
    }

    private void AddUnit_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new ProductUnitEditWindow { Owner = this };
        // EnforceSingleMain runs after the Add, so the new row is already in _units when the other
        // rows lose their main flag.
        if (dlg.ShowDialog() == true && dlg.Result != null) { _units.Add(dlg.Result); EnforceSingleMain(dlg.Result); RefreshUnits(); }
    }

    private void EditUnit_Click(object sender, RoutedEventArgs e)
    {
        if (UnitsGrid.SelectedItem is not ProductUnit u) { ShowError("Önce bir birim seçin."); return; }
        var idx = _units.IndexOf(u);
        var dlg = new ProductUnitEditWindow(u) { Owner = this };
        if (dlg.ShowDialog() == true && dlg.Result != null) { _units[idx] = dlg.Result; EnforceSingleMain(dlg.Result); RefreshUnits(); }
    }

    private void RemoveUnit_Click(object sender, RoutedEventArgs e)
    {
        if (UnitsGrid.SelectedItem is not ProductUnit sel) { ShowError("Önce bir birim seçin."); return; }
        _units.Remove(sel);
        // Barcodes whose UnitId matches the removed unit go with it. This matches on UnitId, not
        // on the row object.
        _barcodes.RemoveAll(b => b.UnitId == sel.UnitId);
        RefreshUnits();
        RefreshBarcodes();
    }

    /// <summary>Yalnızca bir Ana Birim olabilir — işaretlenen diğerlerinden düşürülür.</summary>
    private void EnforceSingleMain(ProductUnit main)
    {
        // Runs only when the saved row is marked main. Unmarking a row leaves the list with no
        // main unit.
        if (!main.IsMainUnit) return;
        // Reference equality picks out the exact row that was edited, even if another row shares
        // its UnitId.
        foreach (var u in _units) u.IsMainUnit = ReferenceEquals(u, main);
    }

    private void RefreshBarcodes()
    {
        BarcodesGrid.ItemsSource = null;
        BarcodesGrid.ItemsSource = _barcodes;
    }

    private void AddBarcode_Click(object sender, RoutedEventArgs e)
    {
        // Barcodes are tied to a unit as well, so the same guard as for prices runs first.
        if (!EnsureUnitForPricing()) return;
        var dlg = new ProductBarcodeEditWindow(_units) { Owner = this };
        if (dlg.ShowDialog() == true && dlg.Result != null) { _barcodes.Add(dlg.Result); RefreshBarcodes(); }
    }

    private void RemoveBarcode_Click(object sender, RoutedEventArgs e)
    {
        if (BarcodesGrid.SelectedItem is not ProductBarcode b) return;
        _barcodes.Remove(b);
        RefreshBarcodes();
    }

    private void RefreshImages()
    {
        ImageList.ItemsSource = null;
        ImageList.ItemsSource = _images;
    }

    private void AddImage_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Ürün Resmi Seç",
            Filter = "Resim Dosyaları|*.png;*.jpg;*.jpeg;*.bmp;*.gif|Tüm Dosyalar|*.*",
            Multiselect = true
        };
        if (dlg.ShowDialog() != true) return;
        foreach (var f in dlg.FileNames)
        {
            try
            {
                var bytes = System.IO.File.ReadAllBytes(f);
                // The first image added to an empty list becomes the main one. A file that cannot
                // be read shows its error and the loop moves on; a later error overwrites the
                // earlier message.
                _images.Add(new ProductImageVM(bytes) { IsMain = _images.Count == 0 });
            }
            catch (Exception ex) { ShowError("Resim yüklenemedi: " + ex.Message); }
        }
        RefreshImages();
    }

    private void SetMainImage_Click(object sender, RoutedEventArgs e)
    {
        if (ImageList.SelectedItem is not ProductImageVM vm) { ShowError("Önce bir resim seçin."); return; }
        // Clearing every flag first leaves exactly one main image.
        foreach (var i in _images) i.IsMain = false;
        vm.IsMain = true;
        RefreshImages();
    }

    private void RemoveImage_Click(object sender, RoutedEventArgs e)
    {
        if (ImageList.SelectedItem is not ProductImageVM vm) { ShowError("Önce bir resim seçin."); return; }
        var wasMain = vm.IsMain;
        _images.Remove(vm);
        // If the main image was removed, the first remaining image takes over. An emptied list has
        // no main image.
        if (wasMain && _images.Count > 0) _images[0].IsMain = true; 
        RefreshImages();
    }

    private void AddDesc_Click(object sender, RoutedEventArgs e) => AddDescription();

    /// <summary>G-56: Açıklama alanında Enter tuşu = Ekle.</summary>
    private void DescInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Only Enter triggers an add; other keys pass through to the text box.
        if (e.Key == System.Windows.Input.Key.Enter)
            AddDescription();
    }

    private void AddDescription()
    {
        // Trimmed text is stored, and blank input is ignored. Focus returns to the box so several
        // descriptions can be typed in a row.
        var text = DescInput.Text.Trim();
        if (text.Length == 0) return;
        _descriptions.Add(new ProductDescription { Description = text });
        DescInput.Clear();
        DescInput.Focus();
    }

    private void RemoveDesc_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected, this does nothing.
        if (DescList.SelectedItem is ProductDescription d) _descriptions.Remove(d);
    }

    private void LoadCategories()
    {
        // The list is rebuilt from the service each time, and check states are restored from
        // _product.CategoryIds.
        _categories = _categoryService.GetAll().Select(c => new CategoryCheckItem
        {
            Id = c.Id,
            Name = c.Display, // hiyerarşik yol
            IsSelected = _product.CategoryIds.Contains(c.Id)
        }).ToList();
        CategoryList.ItemsSource = _categories;
    }

    private int? AddUnit()
    {
        // The dialog calls the lambda to create the unit. The picker receives CreatedId, or null
        // when the dialog is cancelled.
        var dlg = new QuickAddWindow("Yeni Birim", "Kod", "Birim Adı",
            (code, name) => _unitService.Create(code, name, Session.CurrentUserId)) { Owner = this };
        return dlg.ShowDialog() == true ? dlg.CreatedId : null;
    }

    private int? AddTaxGroup()
    {
        var dlg = new TaxGroupEditWindow { Owner = this };
        // Returns the new group's id for the calling tax picker, or null on cancel.
        return dlg.ShowDialog() == true ? dlg.SavedGroupId : null;
    }

    private void AddCategory_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new ProductCategoryEditWindow { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            // Pencere kapanınca seçimleri koruyarak listeyi tazele ve hiyerarşiyi yeniden hesapla.
            var selected = _categories.Where(c => c.IsSelected).Select(c => c.Id).ToHashSet();
            _product.CategoryIds.Clear();
            _product.CategoryIds.AddRange(selected);
            LoadCategories();
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        HideError();
        // The code is validated in its normalized form. A code that normalizes to empty is
        // rejected.
        if (CodeHelper.Normalize(CodeBox.Text).Length == 0) { ShowError("Geçerli bir ürün kodu giriniz."); return; }
        if (string.IsNullOrWhiteSpace(NameBox.Text)) { ShowError("Ürün adını giriniz."); return; }

        _product.Code = CodeBox.Text;
        _product.Name = NameBox.Text.Trim();
        _product.Description = DescBox.Text;
        _product.MainUnitId = UnitPicker.SelectedValue;
        _product.SalesTaxGroupId = SalesTaxPicker.SelectedValue;
        _product.PurchaseTaxGroupId = PurchaseTaxPicker.SelectedValue;
        _product.ReturnTaxGroupId = ReturnTaxPicker.SelectedValue;
        // If nothing is selected, the tracking type falls back to Yok.
        _product.TrackingType = TrackingCombo.SelectedValue is int ti ? (TrackingType)ti : TrackingType.Yok;
        _product.IsActive = ActiveCheck.IsChecked == true;
        _product.IsSpicy = SpicyCheck.IsChecked == true;

        // Only checked categories are passed to the service.
        var catIds = _categories.Where(c => c.IsSelected).Select(c => c.Id).ToList();
        // Image view models are turned back into ProductImage records, keeping the main flag.
        var imgs = _images.Select(vm => new ProductImage { Image = vm.Bytes, IsMain = vm.IsMain }).ToList();
        // Taken before the service call, while Id is still 0 for a new product.
        bool isNew = _product.Id == 0;
        // The series is read again at save time so the comparison below uses the current
        // suggestion.
        string? seriesNext = isNew ? _codeSeries.PeekNext(CodeSeriesType.Product) : null;

        try
        {
            // The button is disabled to block a second click while the service runs. The finally
            // block re-enables it after both success and failure.
            SaveButton.IsEnabled = false;
            _service.Save(_product, catIds, imgs, _descriptions.ToList(), _units, _barcodes, _prices, _recipe, _consume,
                Session.CurrentUserId, _options);
           
            // The series advances only when a new product's code equals the normalized suggestion.
            // Example: if the series suggests P0005 and the product is saved with that code, the
            // series moves on; if a different code was typed, the series stays where it is.
            if (isNew && seriesNext != null && CodeHelper.Normalize(seriesNext) == _product.Code)
                _codeSeries.Advance(CodeSeriesType.Product);

            // Setting DialogResult to true is what lets the caller's ShowDialog return true.
            DialogResult = true;
            Close();
        }
        catch (Exception ex) { ShowError(ex.Message); }
        finally { SaveButton.IsEnabled = true; }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    /// <summary>
    /// One shared text block carries every validation and load message; each new message replaces
    /// the last.
    /// </summary>
    private void ShowError(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }
    private void HideError() => ErrorText.Visibility = Visibility.Collapsed;

    private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Lets the window be dragged by its header while the left button is held down.
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
    }
}
