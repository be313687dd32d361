/*
 * Shows a modal lock screen with the user's name, the company logo and a live clock. It stays open
 * until a password is accepted. A password is accepted if it matches the locking user's hash or
 * the hash of a SysAdmin user in the login list for the current company and branch. Closing is
 * cancelled until Success sets _unlocked, and Escape and system keys are swallowed. Success sets
 * DialogResult to true, so the caller's ShowDialog returns true.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    /// <summary>
    /// Windows'taki gibi kilit ekranı. Şifre çözülene kadar pencere kapatılamaz; geri dönüş yoktur.
    /// Açabilen: kilitleyen kullanıcı veya SysAdmin rolündeki herhangi bir kullanıcı.
    /// </summary>
    public partial class LockScreenWindow : Window
    {
        private readonly User _lockUser;
        /// <summary>
        /// Only Success sets this; Window_Closing reads it, so every close attempt before a correct
        /// password is cancelled.
        /// </summary>
        private bool _unlocked;
        /// <summary>
        /// Drives Tick once per second and is stopped in Success.
        /// </summary>
        private readonly DispatcherTimer _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        public LockScreenWindow(User lockUser)
        {
            InitializeComponent();
            _lockUser = lockUser;
            // Falls back to Username when FullName is null, empty or whitespace; the hint reuses
            // whatever text was chosen.
            UserNameText.Text = string.IsNullOrWhiteSpace(lockUser.FullName) ? lockUser.Username : lockUser.FullName;
            HintText.Text = "Yalnızca " + UserNameText.Text + " veya bir yönetici açabilir.";

            // Logo errors are swallowed, so a missing or unreadable logo leaves the letter
            // placeholder visible instead of failing construction.
            try
            {
                var c = Session.CurrentCompany;
                if (c != null)
                {
                    var logos = new CompanyService().GetLogos(c.Id);
                    var logo = logos.Item1;
                    if (logo != null && logo.Length > 0)
                    {
                        var bi = new BitmapImage();
                        using var ms = new System.IO.MemoryStream(logo);
                        // OnLoad makes the image read the whole stream during EndInit, so
                        // disposing the stream at the end of the using scope is fine; Freeze makes
                        // the bitmap immutable.
                        bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.StreamSource = ms; bi.EndInit();
                        bi.Freeze();
                        LogoImage.Source = bi;
                        LogoImage.Visibility = Visibility.Visible;
                        LogoLetter.Visibility = Visibility.Collapsed;
                    }
                }
            }
            catch { }

            // Called once directly so the clock and date are filled before the timer's first tick
            // a second later.
            Tick(null, EventArgs.Empty);
            _clock.Tick += Tick;
            _clock.Start();
            Loaded += (_, _) => PwdBox.Focus();
        }

        private void Tick(object? s, EventArgs e)
        {
            var now = DateTime.Now;
            ClockText.Text = now.ToString("HH:mm");
            // Turkish culture gives Turkish month and weekday names: day, full month, year, then
            // full weekday.
            DateText.Text = now.ToString("dd MMMM yyyy dddd", new System.Globalization.CultureInfo("tr-TR"));
        }

        private void Keyboard_Click(object sender, RoutedEventArgs e)
        {
            VirtualKeyboardWindow.ShowFor(PwdBox);
        }

        private void Pwd_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) Unlock();
        }

        private void Unlock_Click(object sender, RoutedEventArgs e) => Unlock();

        private void Unlock()
        {
            // An empty password fails at once without hashing or any service call.
            if (string.IsNullOrEmpty(PwdBox.Password)) { Fail("Şifre girin."); return; }
            if (CheckPassword(PwdBox.Password))
            {
                Success();
                return;
            }
            Fail("Şifre hatalı. Yalnızca kilitleyen kullanıcı veya yönetici açabilir.");
        }

        private bool CheckPassword(string pwd)
        {
            if (string.IsNullOrEmpty(pwd)) return false;
            // 1) Kilit kullanıcısı kendi şifresiyle
            if (!string.IsNullOrEmpty(_lockUser.PasswordHash) && PasswordHasher.Verify(pwd, _lockUser.PasswordHash)) return true;
            // 2) Şubede login olabilen kullanıcılar üzerinden SysAdmin kontrolü
            try
            {
                // Candidates come from the login list for the current company (0 when none) and
                // branch. The locking user is skipped because that hash was already checked.
                var users = new UserService().GetForLogin(Session.CurrentCompany?.Id ?? 0, Session.CurrentBranch?.Id);
                var roleSvc = new UserRoleService();
                foreach (var u in users.Where(u => u.Id != _lockUser.Id && !string.IsNullOrEmpty(u.PasswordHash)))
                {
                    // A user counts as SysAdmin by primary RoleName or by any assigned role name,
                    // compared case-insensitively. The extra role lookup runs only when RoleName
                    // does not match. Hashes are verified only for these users.
                    var isSys = string.Equals(u.RoleName, "SysAdmin", StringComparison.OrdinalIgnoreCase)
                                || roleSvc.GetRoleNames(u.Id).Any(r => r.Equals("SysAdmin", StringComparison.OrdinalIgnoreCase));
                    if (!isSys) continue;
                    if (PasswordHasher.Verify(pwd, u.PasswordHash)) return true;
                }
            }
            catch { }
            // Reached when no hash matched or a lookup threw, so a service failure keeps the
            // screen locked.
            return false;
        }

        private void Success()
        {
            // Set before DialogResult because setting DialogResult on a modal window starts
            // closing it, and Window_Closing would otherwise cancel.
            _unlocked = true;
            _clock.Stop();
            DialogResult = true;
            Close();
        }

        private void Fail(string msg)
        {
            ErrorText.Text = msg;
            ErrorText.Visibility = Visibility.Visible;
            // The box is cleared and refocused so the next attempt starts empty.
            PwdBox.Clear();
            PwdBox.Focus();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!_unlocked) e.Cancel = true; // çözülmeden kapatılamaz
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Alt combinations arrive as Key.System; marking them handled keeps them and Escape
            // from reaching default window handling.
            if (e.Key == Key.Escape || e.Key == Key.System) e.Handled = true; // Esc ve sistem tuşlarını engelle
        }
    }
}
