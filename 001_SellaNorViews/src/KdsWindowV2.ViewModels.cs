/*
 * Holds two plain view models for a kitchen display. KdsTab is a fixed tab for one section, with
 * an id, a label and an item count; only its brushes can be changed after construction. KdsCard is
 * a mutable set of strings, flags and lines that a DataTemplate binds to, and it stores its
 * colours as hex text. Neither class raises change notifications, so a value set after binding
 * shows only when the object is bound again.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    /// <summary>Bölüm sekme ViewModel'i. Reyon yoksa "(Reyon Seçilmemiş)" sekmesi reyonsuz ürünleri gösterir (ReyonId=0).</summary>
    public class KdsTab
    {
        public KdsTab(int reyonId, string label, int count = 0)
        {
            ReyonId = reyonId; Label = label; Count = count;
        }
        public int ReyonId { get; }
        public string Label { get; }
        public int Count { get; }
        /// <summary>
        /// Built from Count on every read, and Count is fixed in the constructor.
        /// </summary>
        public string CountText => Count.ToString();
        /// <summary>
        /// Bg and Fg are the only settable members of a tab, and they may stay null.
        /// </summary>
        public Brush? Bg { get; set; }
        public Brush? Fg { get; set; }
    }

    /// <summary>KDS kart ViewModel'i — ResourceDictionary'deki DataTemplate'e veri bağlar.</summary>
    public class KdsCard
    {
        public int OrderId { get; set; }
        public string TableTitle { get; set; } = "";
        public string TypeLabel { get; set; } = "";
        /// <summary>
        /// Colours are WPF colour strings. Eight-digit values such as TimeBg use #AARRGGBB, so
        /// their first pair is the alpha.
        /// </summary>
        public string TypeBg { get; set; } = "#3B82F6";
        public string WaiterName { get; set; } = "";
        public string CoverText { get; set; } = "";
        public string ZoneText { get; set; } = "";
        public string TimeText { get; set; } = "";
        public string TimeBg { get; set; } = "#22808080";
        public string TimeFg { get; set; } = "#9AA0AB";
        public OrderLineStatus Stage { get; set; }
        public List<KdsLine> Lines { get; set; } = new();
        public bool IsNew { get; set; }
        public bool HasAllergy { get; set; }
        public string? AllergyNote { get; set; }
        public bool HasSpicy { get; set; }
        public bool IsVip { get; set; }
        public bool Priority { get; set; }
        public bool HasNote { get; set; }
        public string NoteText { get; set; } = "";
        public bool IsCooling { get; set; }
        public string CoolingText { get; set; } = "";
        public string ColumnColor { get; set; } = "#6B7280";
        public bool ActionVisible { get; set; }
        public string ButtonText { get; set; } = "";
    }
}
