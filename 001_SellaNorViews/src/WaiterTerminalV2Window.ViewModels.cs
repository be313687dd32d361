/*
 * View-model types for the waiter terminal: a table card with open and pay commands, and an order
 * line that can be picked in split or seat-transfer lists. On the card, only IsExpanded raises
 * PropertyChanged. Changes to other properties after binding are therefore not pushed to the view
 * unless the card is bound again.
 */
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Media;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Views
{
    /// <summary>Garson terminalinde bir masa kartı.</summary>
    public sealed class TableCard : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised only from the IsExpanded setter.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <param name="res">Tema fırçası bulucu; kart renkleri şimdilik metin (hex) olarak verildiği için kullanılmıyor.</param>
        public TableCard(Action open, Action pay, Func<string, Brush> res)
        {
            // Both commands are always enabled and run their action whatever parameter the button
            // passes.
            OpenCommand = new RelayCommand(open);
            PayCommand = new RelayCommand(pay);
        }

        public ICommand OpenCommand { get; }
        public ICommand PayCommand { get; }

        public int TableId { get; set; }
        public int ZoneId { get; set; }
        public int? OrderId { get; set; }
        public string ZoneText { get; set; } = "";
        public string TableName { get; set; } = "";
        public TableBoardStatus Status { get; set; }
        public string StatusColor { get; set; } = "";
        public string StatusText { get; set; } = "";
        public string StatusBg { get; set; } = "";
        public string BorderCol { get; set; } = "";
        public bool IsLate { get; set; }
        public string ElapsedText { get; set; } = "";
        public string CoverText { get; set; } = "";
        public string AmountText { get; set; } = "";
        public decimal Amount { get; set; }
        public bool OrderWaiting { get; set; }
        public bool BeverageWaiting { get; set; }
        public bool IsCalling { get; set; }
        public List<TableTask> Tasks { get; set; } = new();
        public string SummaryText { get; set; } = "";
        public List<TableLineRow> Lines { get; set; } = new();
        /// <summary>
        /// Computed from Lines each time it is read. Because nothing is notified, replacing Lines
        /// after binding does not refresh a binding to this value.
        /// </summary>
        public bool HasLines => Lines.Count > 0;
        public string LastOrderText { get; set; } = "";
        public string NoteText { get; set; } = "";
        public bool NoteIsAllergy { get; set; }

        private bool _isExpanded;
        /// <summary>Kartın ürün detayı açık mı (Detay düğmesi).</summary>
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                // Setting the same value returns early, so no redundant notification is sent.
                if (_isExpanded == value) return;
                _isExpanded = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
            }
        }
    }

    /// <summary>Böl / kişi aktar listesinde seçilebilir bir adisyon kalemi.</summary>
    public sealed class LinePickVM
    {
        /// <summary>
        /// Copies the order line's values once, turning a null product name into empty text. Later
        /// changes to the OrderLine do not reach this item.
        /// </summary>
        public LinePickVM(OrderLine l)
        {
            LineId = l.Id;
            SeatNo = l.SeatNo;
            SeatText = l.SeatText;
            ProductName = l.ProductName ?? "";
        }

        public int LineId { get; }
        public int SeatNo { get; }
        public string SeatText { get; }
        public string ProductName { get; }
        /// <summary>
        /// The only writable member: the pick checkbox state. It has no change notification.
        /// </summary>
        public bool IsChecked { get; set; }
    }
}
