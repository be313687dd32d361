/*
 * Turns an UnpaidTable summary into one row of the unpaid-orders list. Text fields are copied or
 * formatted, and colours are chosen as hex strings. Selecting the row runs the given action
 * through a RelayCommand.
 */
using System;
using System.Windows;
using System.Windows.Media;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    /// <summary>Ödenmemiş masa satırı.</summary>
    public class UnpaidVM
    {
        public int OrderId { get; }
        public string Title { get; }
        public string Sub { get; }
        public string TotalText { get; }
        public string StatusText { get; }
        public string StatusBg { get; }
        public string RemainingInfo { get; }
        public string RowBg { get; }
        public string BorderCol { get; }
        public System.Windows.Input.ICommand SelectCmd { get; }

        public UnpaidVM(UnpaidTable r, Action select, Func<string, Brush> res)
        {
            OrderId = r.OrderId;
            // When there are no table codes, the title falls back to the order code.
            Title = string.IsNullOrWhiteSpace(r.TableCodes) ? r.OrderCode : "Masa " + r.TableCodes;
            Sub = $"{r.ZoneName} · {r.WaiterName} · 👤{r.CoverCount} · {r.ElapsedText}";
            TotalText = r.TotalText;
            StatusText = r.StatusText;
            // A partial payment takes precedence over a bill request: partial is amber, otherwise
            // a bill request is red, otherwise green. BorderCol follows the same order.
            StatusBg = r.IsPartial ? "#E9A23B" : (r.HasBillRequest ? "#EF4444" : "#10B981");
            // The remaining amount is shown only for partially paid rows and is empty otherwise.
            RemainingInfo = r.IsPartial ? $"₺{r.Remaining:N2} kalan" : "";
            // This is an ARGB hex value with a low alpha, giving a faint grey background for every
            // row.
            RowBg = "#11808080";
            BorderCol = r.IsPartial ? "#E9A23B" : (r.HasBillRequest ? "#EF4444" : "#22808080");
            SelectCmd = new RelayCommand(select);
        }
    }
}
