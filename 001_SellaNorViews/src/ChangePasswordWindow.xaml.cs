/*
 * Collects a new password twice for one user and saves it through UserService. The dialog result
 * tells the opener whether the change went through. Any validation or service error is shown
 * inline while the window stays open.
 */
using System;
using System.Windows;
using System.Windows.Input;
using SellaNor.Services;

namespace SellaNor.Views
{
    /// <summary>
    /// Parolası değiştirilmesi gereken kullanıcı (MustChangePassword) için yeni parola: iki kez
    /// girilir, UserService.SetPassword ile kaydedilir (bayrak da temizlenir).
    /// </summary>
    public partial class ChangePasswordWindow : Window
    {
        readonly int _userId;

        public ChangePasswordWindow(int userId)
        {
            InitializeComponent();
            _userId = userId;
            Loaded += (_, _) => PwdBox.Focus();
        }

        void Pwd_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) Save();
        }

        void Ok_Click(object sender, RoutedEventArgs e) => Save();

        /// <summary>
        /// Both the Enter key and the OK button end up here. An empty or mismatched entry stops
        /// before the service is called, so nothing is written.
        /// </summary>
        void Save()
        {
            if (PwdBox.Password.Length == 0) { Fail("Yeni parolayı girin."); return; }
            if (PwdBox.Password != RepeatBox.Password) { Fail("Parolalar eşleşmiyor."); return; }
            try
            {
                // The user id is passed twice: once as the account being changed and once as the
                // acting user.
                new UserService().SetPassword(_userId, PwdBox.Password, _userId);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                Fail(ex.Message);
            }
        }

        /// <summary>
        /// Only the repeat box is cleared, so the user keeps the first entry and retypes just the
        /// confirmation.
        /// </summary>
        void Fail(string m)
        {
            ErrorText.Text = m;
            ErrorText.Visibility = Visibility.Visible;
            RepeatBox.Clear();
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
