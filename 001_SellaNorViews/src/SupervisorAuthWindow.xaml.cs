/*
 * Modal dialog that checks a second user's username and password without changing the session's
 * signed-in user. The caller supplies a prompt and a permission predicate. TryAuth, reached from
 * the OK button or Enter in the password box, loads login-capable users for the session's company
 * and branch and matches the username case-insensitively. It then verifies the password hash and
 * applies the predicate. Success stores the user in AuthorizedUser and closes with DialogResult
 * true; every failure goes through Fail, and Cancel closes with false.
 */
using System;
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
    /// Gözetimci / yönetici yetki doğrulama penceresi. Yetki gerektiren işlemlerde
    /// kullanılır; oturumdaki kullanıcıyı değiştirmeden başka bir kullanıcının
    /// bilgileri doğrulanır.
    /// Doğrulanan kullanıcıyı <see cref="AuthorizedUser"/> olarak döner.
    /// </summary>
    public partial class SupervisorAuthWindow : Window
    {
        /// <summary>
        /// Runs only after the credentials verify, so it decides permission for a user already
        /// proven genuine.
        /// </summary>
        readonly Func<User, bool> _isAuthorized;

        /// <summary>
        /// Set only on success; remains null after Cancel or any failed attempt.
        /// </summary>
        public User AuthorizedUser { get; private set; }

        /// <param name="message">Ekranda gösterilen açıklama (ör. "Tutanak silme için yetkili giriş gerekli").</param>
        /// <param name="isAuthorized">Doğrulanan kullanıcının işlem için yetkili olup olmadığı.</param>
        public SupervisorAuthWindow(string message, Func<User, bool> isAuthorized)
        {
            InitializeComponent();
            _isAuthorized = isAuthorized;
            MsgText.Text = message;
            Loaded += (_, _) => UserBox.Focus();
        }

        void Keyboard_Click(object sender, RoutedEventArgs e)
        {
            // The on-screen keyboard types into the username box while it is empty, otherwise into
            // the password box.
            Control target = string.IsNullOrEmpty(UserBox.Text) ? UserBox : PwdBox;
            VirtualKeyboardWindow.ShowFor(target);
        }

        void Pwd_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) TryAuth();
        }

        void Ok_Click(object sender, RoutedEventArgs e) => TryAuth();

        void TryAuth()
        {
            string uname = UserBox.Text.Trim();
            string pwd = PwdBox.Password;
            if (uname.Length == 0 || pwd.Length == 0)
            {
                Fail("Kullanıcı adı ve şifre girin.");
                return;
            }

            try
            {
                // Seçili firma+şubenin giriş yapabilen kullanıcıları.
                var users = new UserService().GetForLogin(Session.CurrentCompany?.Id ?? 0, Session.CurrentBranch?.Id);
                var u = users.FirstOrDefault(x =>
                    string.Equals(x.Username, uname, StringComparison.OrdinalIgnoreCase));

                // An empty stored hash gets the same message as a wrong password, so the reply
                // never reveals which part failed.
                if (u == null || string.IsNullOrEmpty(u.PasswordHash) || !PasswordHasher.Verify(pwd, u.PasswordHash))
                {
                    Fail("Kullanıcı adı veya şifre hatalı.");
                    return;
                }

                if (!_isAuthorized(u))
                {
                    Fail($"'{u.FullName}' bu işlem için yetkili değil.");
                    return;
                }

                AuthorizedUser = u;
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Load or verify errors are shown inline and the dialog stays open for another
                // try.
                Fail(ex.Message);
            }
        }

        void Fail(string m)
        {
            ErrorText.Text = m;
            ErrorText.Visibility = Visibility.Visible;
            // The password is cleared after each failure so a retry starts empty.
            PwdBox.Clear();
            PwdBox.Focus();
        }

        void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}
