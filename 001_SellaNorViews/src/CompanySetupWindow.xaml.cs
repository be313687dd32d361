/*
 * Creates a new company from a code, name and currency, gated by a SysAdmin check. A caller that
 * already holds an authenticated admin passes it in, which hides the credential panel and skips
 * the check; otherwise Create_Click first authenticates the typed credentials. The code is
 * normalized with CodeHelper both for the live database-name preview and for creation. After a
 * successful dialog the caller reads CreatedCompany and AuthenticatedAdmin.
 */
using System;
using System.Windows;
using System.Windows.Input;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

/// <summary>Şirket kodunu girip şirket oluşturma sihirbazı.</summary>
public partial class CompanySetupWindow : Window
{
    private readonly CompanyService _companyService = new();
    private readonly AuthService _authService = new();
    /// <summary>
    /// Set either by the constructor or by a successful AuthenticateAdmin; its Id is passed to
    /// Create.
    /// </summary>
    private User? _admin;
    private readonly bool _preAuthenticated;

    /// <summary>Oluşturulan şirket (diyalogtan sonra dolar).</summary>
    public Company? CreatedCompany { get; private set; }

    /// <summary>Şifre doğrulaması sonucu (SysAdmin). Diyalogtan sonra kullanılabilir.</summary>
    public User? AuthenticatedAdmin => _admin;

    public CompanySetupWindow(string? codePrefill = null, User? authenticatedAdmin = null)
    {
        InitializeComponent();
        _admin = authenticatedAdmin;
        // Fixed at construction, so without a passed-in admin every Create click authenticates
        // again, even after an earlier successful check.
        _preAuthenticated = authenticatedAdmin != null;

        if (_preAuthenticated)
            AuthPanel.Visibility = Visibility.Collapsed;

        CodeBox.Text = CodeHelper.Normalize(codePrefill);

        var currencies = new CurrencyService().GetAll();
        CurrencyCombo.ItemsSource = currencies;
        CurrencyCombo.SelectedValue = new CurrencyService().GetDefaultId();

        UpdateDbPreview();

        // Focus goes to the first field still needing input: the password when credentials are
        // required, else the code if empty, else the name.
        Loaded += (_, _) =>
        {
            if (!_preAuthenticated) AdminPassBox.Focus();
            else if (string.IsNullOrEmpty(CodeBox.Text)) CodeBox.Focus();
            else NameBox.Focus();
        };
    }

    private void CodeBox_TextChanged(object sender, RoutedEventArgs e) => UpdateDbPreview();

    private void UpdateDbPreview()
    {
        var code = CodeHelper.Normalize(CodeBox.Text);
        // An empty normalized code shows a hint instead of a database name.
        DbNamePreview.Text = code.Length > 0
            ? $"Veritabanı: {CompanyDatabase.NameFor(code)}"
            : "Kod yalnızca harf/rakam olmalıdır (boşluk ve Türkçe karakter kaldırılır).";
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        HideError();
        var code = CodeHelper.Normalize(CodeBox.Text);
        var name = NameBox.Text.Trim();
        var curr = CurrencyCombo.SelectedValue as int?;

        if (code.Length == 0) { ShowError("Geçerli bir şirket kodu giriniz."); return; }
        if (string.IsNullOrWhiteSpace(name)) { ShowError("Şirket adını giriniz."); return; }

        try
        {
            CreateButton.IsEnabled = false;
            // A failed check returns inside try, so finally still re-enables the button and the
            // message set by AuthenticateAdmin stays visible.
            if (!_preAuthenticated && !AuthenticateAdmin()) return;

            CreatedCompany = _companyService.Create(code, name, curr, _admin?.Id);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            CreateButton.IsEnabled = true;
        }
    }

    private bool AuthenticateAdmin()
    {
        var user = AdminUserBox.Text.Trim();
        var pass = AdminPassBox.Password;
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass))
        {
            ShowError("Yönetici kullanıcı adı ve parolasını giriniz.");
            return false;
        }
        // Any result other than Success gets the same message, so a wrong user and a wrong
        // password are not told apart.
        if (_authService.Authenticate(user, pass, out var u) != AuthService.AuthResult.Success)
        {
            ShowError("Yönetici kullanıcı adı veya parola hatalı.");
            return false;
        }
        // u is non-null after Success; the role name is compared case-insensitively, so "sysadmin"
        // also passes.
        if (!u!.RoleName.Equals("SysAdmin", StringComparison.OrdinalIgnoreCase))
        {
            ShowError("Şirket kurmak için SysAdmin yetkisi gereklidir.");
            return false;
        }
        _admin = u;
        return true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

    private void ShowError(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }
    private void HideError() { ErrorText.Visibility = Visibility.Collapsed; }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
