/*
 * Drives the zone layout designer. Choosing a zone loads its tables into an observable list bound
 * to the design area. New square or round tables get a generated code and a staggered starting
 * position. The property boxes edit the selected item, and mouse capture lets a table be dragged,
 * with its position clamped at zero. Stored tables removed by the user are queued by Id. Save
 * sends the whole list plus those Ids to the table service and then reloads from storage so new
 * tables pick up their Ids.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    /// <summary>
    /// Lokasyon yerleşim planı. Seçilen lokasyonun masaları kare/yuvarlak olarak
    /// tasarım alanında sürüklenerek konumlandırılır; koordinatlar masalara kalıcı kaydedilir.
    /// </summary>
    public partial class ZoneLayoutWindow : Window
    {
        private readonly ZoneService _zoneService = new();
        private readonly TableService _tableService = new();
        private readonly ObservableCollection<TableItemVM> _items = new();
        /// <summary>
        /// Holds Ids of stored tables removed since the last load or save; unsaved tables (Id 0)
        /// never enter it.
        /// </summary>
        private readonly List<int> _deletedIds = new();
        /// <summary>
        /// Maps each zone Id to its branch Id and is filled once in the constructor.
        /// </summary>
        private readonly Dictionary<int, int> _zoneBranch = new();

        private int? _zoneId;
        /// <summary>
        /// Stays 0 when the selected zone is missing from the map.
        /// </summary>
        private int _branchId;
        private TableItemVM? _selected;
        private TableItemVM? _drag;
        private Point _dragStart;
        private double _dragStartX, _dragStartY;
        private bool _suppress; // Özellik kutucukları programlı doldurulurken olaylar yakalama dışı

        public ZoneLayoutWindow()
        {
            InitializeComponent();
            TableHost.ItemsSource = _items;
            // Shape_Changed casts the selected int straight to TableShape, so these values must
            // match the enum's values.
            ShapeCombo.ItemsSource = new List<ComboItem>
            {
                new(0, "Kare"),
                new(1, "Yuvarlak"),
            };

            var zones = _zoneService.GetAll(includeDeleted: false);
            foreach (var z in zones) _zoneBranch[z.Id] = z.BranchId;
            ZoneCombo.ItemsSource = zones.Select(z => new ComboItem(z.Id, z.Display)).ToList();
        }

        private void Zone_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Ignores any selection that is not an int. Switching zones drops unsaved edits and
            // pending deletions without asking.
            if (ZoneCombo.SelectedValue is not int id) return;
            _zoneId = id;
            _branchId = _zoneBranch.TryGetValue(id, out var b) ? b : 0;
            _items.Clear();
            _deletedIds.Clear();

            foreach (var t in _tableService.GetByZone(id, includeDeleted: false))
                _items.Add(TableItemVM.From(t));
            Select(null);
        }

        private void AddSquare_Click(object sender, RoutedEventArgs e) => AddTable(TableShape.Kare);
        private void AddRound_Click(object sender, RoutedEventArgs e) => AddTable(TableShape.Yuvarlak);

        private void AddTable(TableShape shape)
        {
            if (_zoneId is null) { Dialog.Info("Önce lokasyon seçin.", "Uyarı"); return; }
            // Positions stagger with the item count modulo 8. With 3 items the table goes to X
            // 130, Y 100; with 8 items it wraps back to 40, 40.
            var vm = new TableItemVM
            {
                Id = 0,
                Code = NextCode(),
                Shape = shape,
                Seats = 4,
                X = 40 + (_items.Count % 8) * 30,
                Y = 40 + (_items.Count % 8) * 20,
                Width = 80d,
                Height = 80d
            };
            _items.Add(vm);
            Select(vm);
        }

        private string NextCode()
        {
            // Starts from the service's next number for the branch and steps past codes already on
            // the canvas, so unsaved tables count too. If the service returns 5 and MASA5 and
            // MASA6 exist, the result is MASA7.
            int n = _tableService.NextTableNumberForBranch(_branchId);
            while (_items.Any(i => i.Code == $"MASA{n}")) n++;
            return $"MASA{n}";
        }

        private void DeleteTable_Click(object sender, RoutedEventArgs e)
        {
            if (_selected is null) { Dialog.Info("Önce bir masa seçin.", "Uyarı"); return; }
            // Only stored tables (Id > 0) are queued for deletion; an unsaved table simply leaves
            // the list.
            if (_selected.Id > 0) _deletedIds.Add(_selected.Id);
            _items.Remove(_selected);
            Select(null);
        }

        private void Select(TableItemVM? vm)
        {
            // Clears every flag first, so at most one item is marked selected.
            foreach (var i in _items) i.IsSelected = false;
            _selected = vm;
            if (vm is not null) vm.IsSelected = true;

            // Without the flag, each box assignment would fire its handler against the new
            // selection while the other boxes still held the previous table's text. For example,
            // setting WidthBox could re-parse HeightBox and copy the old table's height onto the
            // new one.
            _suppress = true;
            PropsPanel.IsEnabled = vm is not null;
            NoSelText.Visibility = vm is null ? Visibility.Visible : Visibility.Collapsed;
            CodeBox.Text = vm?.Code ?? "";
            NameBox.Text = vm?.Name ?? "";
            ShapeCombo.SelectedValue = vm is null ? null : (int)vm.Shape;
            SeatsBox.Text = vm is null ? "" : vm.Seats.ToString();
            // Format "0" rounds to whole numbers, so a width of 80.6 shows as 81. The flag keeps
            // that rounding from being written back.
            WidthBox.Text = vm is null ? "" : vm.Width.ToString("0", CultureInfo.InvariantCulture);
            HeightBox.Text = vm is null ? "" : vm.Height.ToString("0", CultureInfo.InvariantCulture);
            _suppress = false;
        }

        private void CodeBox_Changed(object sender, TextChangedEventArgs e)
        {
            if (!_suppress && _selected is not null) _selected.Code = CodeBox.Text;
        }

        private void NameBox_Changed(object sender, TextChangedEventArgs e)
        {
            if (!_suppress && _selected is not null) _selected.Name = NameBox.Text;
        }

        private void Shape_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_suppress && _selected is not null && ShapeCombo.SelectedValue is int s)
                _selected.Shape = (TableShape)s;
        }

        private void Seats_Changed(object sender, TextChangedEventArgs e)
        {
            if (_suppress || _selected is null) return;
            // Non-integers and values outside 0..40 are ignored and the last valid count is kept.
            // Typing 45, for example, leaves the seat count unchanged.
            if (int.TryParse(SeatsBox.Text, out int n) && n >= 0 && n <= 40) _selected.Seats = n;
        }

        private void Size_Changed(object sender, TextChangedEventArgs e)
        {
            if (_suppress || _selected is null) return;
            // Both boxes are parsed whenever this runs, each on its own. A value below 20 or
            // unparsable text keeps that dimension as it was, and invariant culture means a point,
            // not a comma, marks a fraction.
            if (double.TryParse(WidthBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out double w) && w >= 20)
                _selected.Width = w;
            if (double.TryParse(HeightBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out double h) && h >= 20)
                _selected.Height = h;
        }

        // ---------- Sürükleyerek konumlandırma ----------

        private void Table_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Saves the pointer position and the table's position at the press, so moves are
            // computed from these fixed starting values. Capturing the mouse keeps move and up
            // events coming to this element when the pointer leaves it, and Handled stops the
            // press from bubbling further.
            if (sender is not FrameworkElement fe || fe.DataContext is not TableItemVM vm) return;
            Select(vm);
            _drag = vm;
            _dragStart = e.GetPosition(TableHost);
            _dragStartX = vm.X;
            _dragStartY = vm.Y;
            fe.CaptureMouse();
            e.Handled = true;
        }

        private void Table_MouseMove(object sender, MouseEventArgs e)
        {
            if (_drag is null || e.LeftButton != MouseButtonState.Pressed) return;
            var p = e.GetPosition(TableHost);
            // From X 100 with the press at 50, a pointer at 20 gives 70; a pointer at -80 gives
            // -30, which is clamped to 0. There is no upper bound.
            _drag.X = Math.Max(0, _dragStartX + (p.X - _dragStart.X));
            _drag.Y = Math.Max(0, _dragStartY + (p.Y - _dragStart.Y));
        }

        private void Table_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe) fe.ReleaseMouseCapture();
            _drag = null;
        }

        /// <summary>
        /// Clicking empty space clears the selection and disables the property panel.
        /// </summary>
        private void Canvas_MouseDown(object sender, MouseButtonEventArgs e) => Select(null);

        // ---------- Kaydet / Kapat ----------

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (_zoneId is null) { Dialog.Info("Önce lokasyon seçin.", "Uyarı"); return; }
            try
            {
                var models = _items.Select(i => i.ToModel(_zoneId.Value, _branchId)).ToList();
                _tableService.SaveLayout(_zoneId.Value, _branchId, models, _deletedIds, Session.CurrentUserId);
                // Pending deletions are cleared only after SaveLayout returns; if it throws, the
                // list and the queued Ids stay as they were for a retry.
                _deletedIds.Clear();

                // Yeni eklenen masalara gerçek Id ataması için yeniden yükle.
                _items.Clear();
                // Reloads from storage so that newly added tables carry their stored Ids instead
                // of 0.
                foreach (var t in _tableService.GetByZone(_zoneId.Value, includeDeleted: false))
                    _items.Add(TableItemVM.From(t));
                Select(null);
                Dialog.Info("Yerleşim planı kaydedildi.", "Bilgi");
            }
            catch (Exception ex)
            {
                Dialog.Error(ex.Message, "Hata");
            }
        }

        /// <summary>
        /// Closes without saving; unsaved layout changes are discarded without a prompt.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}
