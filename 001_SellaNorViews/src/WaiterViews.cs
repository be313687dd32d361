/*
 * Small display models for the waiter screens: tabs and chips with a key, label and optional
 * colours, plus rows for table tasks, order lines, deliveries, seats and service calls.
 * TableLineRow and LiveLineVM turn an order line into a row, and ServiceCard does the same for a
 * service request. Each copies its values once in the constructor and precomputes display text and
 * a status colour. A row therefore has to be rebuilt to show a later change to its source.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using QRCoder;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;
using UIControls = System.Windows.Controls;

namespace SellaNor.Views
{
    /// <summary>Çubuktaki bir seçenek.</summary>
    public sealed class WtTab
    {
        /// <summary>
        /// Key identifies the option in code and Label is the visible text. Bg and Fg stay null
        /// until someone sets them.
        /// </summary>
        public WtTab(string key, string label) { Key = key; Label = label; }
        public string Key { get; }
        public string Label { get; }
        public System.Windows.Media.Brush? Bg { get; set; }
        public System.Windows.Media.Brush? Fg { get; set; }
    }

    /// <summary>Seçilebilir çip.</summary>
    public sealed class WtChip
    {
        /// <summary>
        /// Same shape as WtTab: a fixed key and label with optional, settable colours.
        /// </summary>
        public WtChip(string key, string label) { Key = key; Label = label; }
        public string Key { get; }
        public string Label { get; }
        public System.Windows.Media.Brush? Bg { get; set; }
        public System.Windows.Media.Brush? Fg { get; set; }
    }

    /// <summary>
    /// Color, Text and Time are stored as given strings, with no parsing or checks.
    /// </summary>
    public sealed class TableTask
    {
        public TableTask(string color, string text, string time)
        {
            Color = color;
            Text = text;
            Time = time;
        }
        public string Color { get; }
        public string Text { get; }
        public string Time { get; }
    }

    /// <summary>Masa ürün listesi satırı.</summary>
    public sealed class TableLineRow
    {
        public string QtyText { get; }
        public string Name { get; }
        public string StatusText { get; }
        public string StatusBg { get; }
        public string LineTotalText { get; }
        public bool IsTreat { get; }

        public TableLineRow(OrderLine l)
        {
            // Trailing zeros are dropped from the quantity, so 2 shows as "2x" and 1.5 as "1.5x",
            // using the current culture's decimal separator.
            QtyText = $"{l.Qty:0.##}x";
            Name = l.ProductName ?? "";
            IsTreat = l.IsTreat;
            StatusText = l.LineStatus.ToTr();
            // Each of the four named statuses maps to a fixed hex colour; any other status gets
            // grey.
            StatusBg = l.LineStatus switch
            {
                OrderLineStatus.Teslim => "#10B981",
                OrderLineStatus.Hazir => "#17B26A",
                OrderLineStatus.Hazirlaniyor => "#3B82F6",
                OrderLineStatus.MutfagaGonderildi => "#E9A23B",
                _ => "#6B7280",
            };
            // Treat lines show "İKRAM" instead of an amount.
            LineTotalText = l.IsTreat ? "İKRAM" : $"₺{l.LineTotal:N2}";
        }
    }

    public sealed class LiveLineVM
    {
        public int LineId { get; }
        public int SeatNo { get; }
        public string SeatText { get; }
        public decimal Qty { get; }
        public string QtyText { get; }
        public string ProductName { get; }
        public string KitchenNote { get; }
        public bool IsComponent { get; }
        public bool IsTreat { get; }
        public bool Sent { get; }
        public bool IsNew { get; }
        public decimal UnitPrice { get; }
        public decimal DiscountAmount { get; }
        public string StatusText { get; }
        public string StatusBg { get; }
        public string LineTotalText { get; }

        public LiveLineVM(OrderLine l, bool isNew)
        {
            LineId = l.Id;
            SeatNo = l.SeatNo;
            SeatText = l.SeatText;
            Qty = l.Qty;
            QtyText = $"{l.Qty:0.##}";
            ProductName = l.ProductName ?? "";
            KitchenNote = l.KitchenNote;
            IsComponent = l.IsComponent;
            IsTreat = l.IsTreat;
            // Sent is true from sent-to-kitchen through delivered; every other status counts as
            // not sent.
            Sent = l.LineStatus is OrderLineStatus.MutfagaGonderildi or OrderLineStatus.Hazirlaniyor
                or OrderLineStatus.Hazir or OrderLineStatus.Teslim;
            // Component lines are never marked new, whatever the caller passes.
            IsNew = isNew && !l.IsComponent;
            UnitPrice = l.UnitPrice;
            DiscountAmount = l.DiscountAmount;
            StatusText = l.LineStatus.ToTr();
            StatusBg = l.LineStatus switch
            {
                OrderLineStatus.Teslim => "#10B981",
                OrderLineStatus.Hazir => "#17B26A",
                OrderLineStatus.Hazirlaniyor => "#3B82F6",
                OrderLineStatus.MutfagaGonderildi => "#E9A23B",
                _ => "#6B7280",
            };
            // Component lines show no total, treats show "İKRAM", and other lines show the line
            // total with two decimals.
            LineTotalText = l.IsComponent ? "" : (l.IsTreat ? "İKRAM" : $"₺{l.LineTotal:N2}");
        }
    }

    /// <summary>Teslim edilecek masa kartı.</summary>
    public sealed class DeliverCard
    {
        public int OrderId { get; set; }
        public string TableTitle { get; set; } = "";
        public string ZoneText { get; set; } = "";
        public string WaiterName { get; set; } = "";
        public bool IsVip { get; set; }
        public bool HasAllergy { get; set; }
        public string? AllergyNote { get; set; }
        /// <summary>
        /// The list starts empty rather than null.
        /// </summary>
        public List<KdsLine> Lines { get; set; } = new();
    }

    public sealed class SeatChip
    {
        /// <summary>
        /// Pairs a seat number with the text shown for it.
        /// </summary>
        public SeatChip(int seatNo, string label)
        {
            SeatNo = seatNo;
            Label = label;
        }
        public int SeatNo { get; }
        public string Label { get; }
    }

    /// <summary>Bir servis çağrısı kartı.</summary>
    public sealed class ServiceCard
    {
        public int Id { get; }
        public string Icon { get; }
        public string TypeText { get; }
        public string TableText { get; }
        public string ElapsedText { get; }
        public string NoteText { get; }
        public bool HasNote { get; }
        public ServiceCard(ServiceRequest r)
        {
            Id = r.Id;
            // Each of the three known request types gets its own icon; any other type gets a
            // question mark.
            Icon = r.Type switch { ServiceRequestType.CagriGarson => "🔔", ServiceRequestType.MasaTemizlik => "🧹", ServiceRequestType.Hesap => "🧾", _ => "❔" };
            TypeText = r.TypeText;
            // For example, code "12" in zone "Terrace" gives "Masa 12 · Terrace". A blank code
            // gives "Masa —", and a blank zone adds nothing.
            TableText = (string.IsNullOrWhiteSpace(r.TableCode) ? "Masa —" : "Masa " + r.TableCode)
                      + (string.IsNullOrWhiteSpace(r.ZoneName) ? "" : " · " + r.ZoneName);
            ElapsedText = r.ElapsedText;
            // A null note becomes empty text. HasNote is false for blank notes, so the view can
            // hide the note.
            NoteText = r.Note ?? "";
            HasNote = !string.IsNullOrWhiteSpace(r.Note);
        }
    }
}
