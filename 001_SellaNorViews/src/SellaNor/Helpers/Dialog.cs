/*
 * Central entry point for modal message boxes. Each helper picks an icon and button set. Show then
 * builds a CustomMessageBox, attaches it to an owner window if one is found, blocks until the box
 * closes and returns its Result.
 */
using System.Linq;
using System.Windows;
using SellaNor.Views;

namespace SellaNor.Helpers
{
    public static class Dialog
    {
        /// <summary>Owner için şu an aktif pencere; bulunamazsa görünür son pencere,
        /// o da yoksa ana pencere.</summary>
        private static Window? ActiveOwner()
        {
            var app = Application.Current;
            if (app == null) return null;
            // Falls back from the active window to the last visible one, then to MainWindow. This
            // way a dialog raised while no window is focused still gets an owner.
            return app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                ?? app.Windows.OfType<Window>().LastOrDefault(w => w.IsVisible)
                ?? app.MainWindow;
        }

        public static void Info(string message, string title = "Bilgi")
            => Show(message, title, DialogIcon.Info, DialogButtons.Ok);

        public static void Warn(string message, string title = "Uyarı")
            => Show(message, title, DialogIcon.Warn, DialogButtons.Ok);

        public static void Error(string message, string title = "Hata")
            => Show(message, title, DialogIcon.Error, DialogButtons.Ok);

        public static void Success(string message, string title = "Başarılı")
            => Show(message, title, DialogIcon.Success, DialogButtons.Ok);

        public static bool Confirm(string message, string title = "Onay")
            => Show(message, title, DialogIcon.Question, DialogButtons.YesNo) == DialogResultType.Yes;

        public static DialogResultType YesNoCancel(string message, string title = "Onay")
            => Show(message, title, DialogIcon.Question, DialogButtons.YesNoCancel);

        private static DialogResultType Show(string message, string title, DialogIcon icon, DialogButtons buttons)
        {
            var box = new CustomMessageBox(message ?? "", title, icon, buttons);
            var owner = ActiveOwner();
            // A window must not own itself. Any failure while assigning Owner is swallowed, and
            // the box is then shown without an owner.
            try { if (owner != null && !ReferenceEquals(owner, box)) box.Owner = owner; } catch { }
            box.ShowDialog();
            return box.Result;
        }
    }
}
