/*
 * Combo-box control for choosing a cari or stock record. Its items come from a loader delegate,
 * and an optional adder creates a new record and returns its id. Selection changes are passed on
 * through its own SelectionChanged event, except during a programmatic Reload or Clear. The search
 * button builds a searchable list by reflection from whatever items the combo holds. Configure
 * must be called before Reload has anything to load.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SellaNor.Views
{
    /// <summary>
    /// Cari/stok seçimi: açılabilir liste + Ara butonu (ara ve seç) + [+] (yeni kart).
    /// </summary>
    public partial class EntityPicker : UserControl
    {
        /// <summary>
        /// Returns the items for the combo; a null loader or a null result leaves the combo empty.
        /// </summary>
        private Func<IEnumerable?>? _loader;
        /// <summary>
        /// Creates a new record and returns its id, or null if nothing was added.
        /// </summary>
        private Func<int?>? _adder;
        /// <summary>
        /// While true, internal changes to the combo are not passed on to subscribers.
        /// </summary>
        private bool _suppress;

        public event SelectionChangedEventHandler? SelectionChanged;
        public string SearchTitle { get; set; } = "Ara ve Seç";

        public EntityPicker() => InitializeComponent();

        public int? SelectedValue
        {
            // Null when no item is selected or the selected value is not an int.
            get => Combo.SelectedValue as int?;
            set => Combo.SelectedValue = value;
        }

        public string PlaceholderText { set => Combo.Tag = value; }

        public void Configure(Func<IEnumerable?> loader, Func<int?>? adder, int? selected = null)
        {
            _loader = loader;
            _adder = adder;
            Reload(selected);
        }

        public void SetAdder(Func<int?>? adder) => _adder = adder;

        public void Reload(int? selected = null)
        {
            // Replacing ItemsSource and setting the value would otherwise raise SelectionChanged
            // for a change the user never made.
            _suppress = true;
            Combo.ItemsSource = _loader?.Invoke();
            Combo.SelectedValue = selected;
            _suppress = false;
        }

        public void Clear()
        {
            _suppress = true;
            Combo.ItemsSource = null;
            Combo.SelectedValue = null;
            _suppress = false;
        }

        private void Combo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppress) return;
            SelectionChanged?.Invoke(this, e);
        }

        private void Search_Click(object sender, RoutedEventArgs e)
        {
            var items = new List<SearchPickerWindow.Item>();
            foreach (var it in Combo.Items)
            {
                if (it == null) continue;
                var t = it.GetType();
                var idProp = t.GetProperty("Id");
                // Items without an int Id property are left out of the search list.
                if (idProp?.GetValue(it) is not int id) continue;
                // The display name falls back from Name to ToString, and then to the id.
                var name = t.GetProperty("Name")?.GetValue(it)?.ToString() ?? it.ToString() ?? id.ToString();
                // The search text joins every readable non-blank string property, Name included,
                // so a search can match any text field; for example, Name "Ali" and Code "C01"
                // give "Ali C01", in property-reflection order.
                var sub = string.Join(" ", t.GetProperties()
                    .Where(p => p.PropertyType == typeof(string) && p.CanRead)
                    .Select(p => p.GetValue(it) as string)
                    .Where(s => !string.IsNullOrWhiteSpace(s)));
                items.Add(new SearchPickerWindow.Item(id, name, sub));
            }
            if (items.Count == 0) return;
            var win = new SearchPickerWindow(SearchTitle, items) { Owner = Window.GetWindow(this) };
            // This assignment is not suppressed, so subscribers get the normal selection event.
            if (win.ShowDialog() == true && win.SelectedId.HasValue) Combo.SelectedValue = win.SelectedId.Value;
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            if (_adder == null) return;
            var newId = _adder();
            if (newId.HasValue)
            {
                // Reload suppresses the event, so one is raised by hand, with empty added and
                // removed lists, to report the new record.
                Reload(newId.Value);
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(Selector.SelectionChangedEvent,
                    Array.Empty<object>(), Array.Empty<object>()));
            }
        }
    }
}
