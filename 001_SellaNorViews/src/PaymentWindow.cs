/*
 * Builds display-only row models for the payment window. PayLineRow turns one order line into
 * preformatted texts and a hex status colour. PayMethodVM pairs a payment kind with brushes, which
 * it looks up by resource key through the supplied function. SetActive swaps those brushes, but
 * neither class implements a change-notification interface, so a binding only shows the new
 * brushes if it reads them again.
 */
using System;
using System.Windows;
using System.Windows.Media;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;
using SellaNor.Views;

namespace SellaNor.Views
{
    /// <summary>Hesap satırı (ödeme penceresi).</summary>
    public class PayLineRow
    {
        public string QtyText { get; }
        public string Name { get; }
        public string StatusText { get; }
        public string StatusBg { get; }
        public string Mods { get; }
        public bool HasMods { get; }
        public string LineTotalText { get; }
        public string UnitText { get; }

        public PayLineRow(OrderLine l, Func<string, Brush> res)
        {
            // The "0.##" format drops trailing zeros, so a quantity of 2 shows as "2x" and 1.5
            // keeps up to two decimals.
            QtyText = $"{l.Qty:0.##}x";
            Name = l.ProductName ?? "";
            StatusText = l.LineStatus.ToTr();
            // Any status not listed here, including new enum values, falls to the grey default.
            StatusBg = l.LineStatus switch
            {
                OrderLineStatus.Teslim => "#10B981",
                OrderLineStatus.Hazir => "#17B26A",
                OrderLineStatus.Hazirlaniyor => "#3B82F6",
                OrderLineStatus.MutfagaGonderildi => "#E9A23B",
                _ => "#6B7280"
            };
            // Mods and HasMods test KitchenNote the same way, so HasMods is true exactly when Mods
            // is non-empty.
            Mods = string.IsNullOrWhiteSpace(l.KitchenNote) ? "" : "+ " + l.KitchenNote;
            HasMods = !string.IsNullOrWhiteSpace(l.KitchenNote);
            LineTotalText = $"₺{l.LineTotal:N2}";
            UnitText = $"₺{l.UnitPrice:N2} / adet";
        }
    }

    public class PayMethodVM
    {
        private readonly Func<string, Brush> _res;
        public PaymentKind Kind { get; }
        public string Label { get; }
        public Brush Bg { get; private set; }
        public Brush Fg { get; private set; }

        public PayMethodVM(PaymentKind kind, string label, Func<string, Brush> res)
        {
            Kind = kind;
            Label = label;
            _res = res;
            Bg = res("SurfaceAltBrush");
            Fg = res("TextBrush");
        }

        /// <summary>
        /// The active state uses the accent background with white text, and the inactive state
        /// returns to the same brushes the constructor set.
        /// </summary>
        public void SetActive(bool on)
        {
            Bg = on ? _res("AccentBrush") : _res("SurfaceAltBrush");
            Fg = on ? System.Windows.Media.Brushes.White : _res("TextBrush");
        }
    }
}
