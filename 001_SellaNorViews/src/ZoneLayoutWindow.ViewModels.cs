/*
 * Defines the view models for the zone layout designer. One type is a plain chair position. The
 * other is a table item whose properties raise change notifications, so bound shapes and property
 * editors refresh when it changes. From copies a stored table into an item. ToModel builds a new
 * table from the item and takes the zone and branch Ids from the caller, since the item does not
 * hold them.
 */
using SellaNor.Models;

namespace SellaNor.Views
{
    /// <summary>
    /// Yerleşim planındaki bir sandalyenin konumu.
    /// </summary>
    public class ChairVM
    {
        /// <summary>
        /// These are plain auto-properties without change notification, so bindings do not see
        /// updates made after binding.
        /// </summary>
        public double X { get; set; }
        public double Y { get; set; }
    }

    /// <summary>
    /// Yerleşim planındaki (ve rezervasyon ekranındaki) bir masa. BoardState: 0 boş, 1 rezerve,
    /// 2 seçili (ReservationWindow).
    /// </summary>
    public class TableItemVM : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Compares with object.Equals, which boxes value types. An equal value raises nothing, so
        /// setting X to its current value during a drag sends no event. CallerMemberName supplies
        /// the property name, for example "X" when X is set.
        /// </summary>
        private void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        private string _code = "";
        private string? _name;
        private int _seats;
        private TableShape _shape;
        private double _x, _y, _width, _height;
        private bool _isSelected;
        private int _boardState;

        /// <summary>
        /// Id and IsActive raise no change notification. The layout window treats Id 0 as a table
        /// that is not yet stored.
        /// </summary>
        public int Id { get; set; }
        public bool IsActive { get; set; } = true;
        public string Code { get => _code; set => Set(ref _code, value); }
        public string? Name { get => _name; set => Set(ref _name, value); }
        public int Seats { get => _seats; set => Set(ref _seats, value); }
        public TableShape Shape { get => _shape; set => Set(ref _shape, value); }
        public double X { get => _x; set => Set(ref _x, value); }
        public double Y { get => _y; set => Set(ref _y, value); }
        public double Width { get => _width; set => Set(ref _width, value); }
        public double Height { get => _height; set => Set(ref _height, value); }
        public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
        public int BoardState { get => _boardState; set => Set(ref _boardState, value); }

        /// <summary>
        /// ZoneId and BranchId are not carried over, and IsSelected and BoardState stay at their
        /// defaults.
        /// </summary>
        public static TableItemVM From(Table t) => new()
        {
            Id = t.Id,
            IsActive = t.IsActive,
            Code = t.Code,
            Name = t.Name,
            Seats = t.Seats,
            Shape = t.Shape,
            X = t.X,
            Y = t.Y,
            Width = t.Width,
            Height = t.Height
        };

        /// <summary>
        /// Builds a fresh Table on each call, so any Table member not listed here keeps its default
        /// value in the result.
        /// </summary>
        public Table ToModel(int zoneId, int branchId) => new()
        {
            Id = Id,
            ZoneId = zoneId,
            BranchId = branchId,
            Code = Code,
            Name = Name,
            Seats = Seats,
            Shape = Shape,
            X = X,
            Y = Y,
            Width = Width,
            Height = Height,
            IsActive = IsActive
        };
    }
}
