/*
 * Runs the sign-in screen. Picking a company loads its active branches, and the user name and
 * password go to LoginService. A successful outcome fills the static Session, checks the license,
 * may force a password change and finally opens the main window. The last company, branch, user
 * name and theme are read from LoginPreferences at start and written back only after a complete
 * login. Every step that refuses entry after Session is filled clears it again, so no partial
 * sign-in remains.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Licensing;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

/// <summary>
/// Giriş: şirket → şube → kullanıcı + parola (LoginService). Başarılı girişte oturum (Session)
/// doldurulur, lisans denetlenir, gerekirse parola değiştirilir ve ana pencere açılır. Son seçimler LoginPreferences'a yazılır.
/// </summary>
public partial class LoginWindow : Window
{
    private readonly LoginService _login = new();
    private readonly CompanyService _companies = new();
    private readonly BranchService _branches = new();
    private readonly LoginPreferences _pref = LoginPreferences.Load();
    /// <summary>
    /// Set while the company list is swapped, so that Company_Changed ignores the selection events
    /// raised by replacing ItemsSource.
    /// </summary>
    private bool _suppress;

    public LoginWindow()
    {
        InitializeComponent();
        LoadCompanies(_pref.CompanyCode);
        UserBox.Text = _pref.Username;
        ThemeCombo.ItemsSource = ThemeManager.Options;
        ThemeCombo.SelectedItem = ThemeManager.Options.FirstOrDefault(o => o.Value == ThemeManager.Current);
        Loaded += (_, _) => { if (UserBox.Text.Length == 0) UserBox.Focus(); else PwdBox.Focus(); };
    }

    private Company? SelectedCompany => (CompanyCombo.SelectedItem as CompanyListItem)?.Company;

    /// <summary>
    /// selectCode picks the company to preselect. When it is null or unknown, the first real
    /// company is taken. A read error still leaves the list holding the new-company row.
    /// </summary>
    private void LoadCompanies(string? selectCode)
    {
        var items = new List<CompanyListItem>();
        try { items.AddRange(_companies.GetAll().Where(c => c.IsActive).Select(c => new CompanyListItem(c))); }
        catch (Exception ex) { ShowError("Şirketler okunamadı: " + ex.Message); }
        // The last row starts the new-company setup.
        items.Add(CompanyListItem.NewItem());

        _suppress = true;
        CompanyCombo.ItemsSource = items;
        _suppress = false;
        // Example: a saved code "abc" matches company "ABC". With no match the first real company
        // wins, and if only the new-company row exists, pick is null.
        var pick = items.FirstOrDefault(i => i.Company != null
                       && string.Equals(i.Company.Code, selectCode, StringComparison.OrdinalIgnoreCase))
                   ?? items.FirstOrDefault(i => i.Company != null);
        CompanyCombo.SelectedItem = pick;
        // Without a pick, branches are loaded directly so the branch list is emptied rather than
        // left over from a previous company.
        if (pick == null) LoadBranches();
    }

    private void Company_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppress) return;
        // The trailing new-company row opens setup instead of loading branches. On cancel the
        // selection goes back to the first real company, which raises this handler again and loads
        // that company's branches.
        if (CompanyCombo.SelectedItem is CompanyListItem { IsNew: true })
        {
            // Only a SysAdmin can set up a company; the setup window asks for the credentials.
            var setup = new CompanySetupWindow { Owner = this };
            if (setup.ShowDialog() == true && setup.CreatedCompany != null)
                LoadCompanies(setup.CreatedCompany.Code);
            else
                CompanyCombo.SelectedItem = (CompanyCombo.ItemsSource as List<CompanyListItem>)?.FirstOrDefault(i => !i.IsNew);
            return;
        }
        LoadBranches();
    }

    private void LoadBranches()
    {
        var co = SelectedCompany;
        List<CompanyBranch> list = new();
        if (co != null)
        {
            try { list = _branches.GetByCompany(co.Id).Where(b => b.IsActive).ToList(); }
            catch (Exception ex) { ShowError("Şubeler okunamadı: " + ex.Message); }
        }
        BranchCombo.ItemsSource = list;
        // The remembered branch is reselected only if it is still in this company's active list.
        // Otherwise the first branch is chosen, or none when the list is empty.
        BranchCombo.SelectedValue = list.Any(b => b.Id == _pref.BranchId) ? _pref.BranchId : list.FirstOrDefault()?.Id;
    }

    /// <summary>The chosen theme is applied at once and saved with the login preferences.</summary>
    private void Theme_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The IsLoaded check keeps the constructor's initial theme selection from being saved
        // again.
        if (IsLoaded && ThemeCombo.SelectedItem is ThemeOption o && o.Value != ThemeManager.Current)
            ThemeManager.ChangeAndSave(o.Value);
    }

    private void PickUser_Click(object sender, RoutedEventArgs e)
    {
        var co = SelectedCompany;
        if (co == null) { ShowError("Önce şirket seçin."); return; }
        // The branch may be null, in which case the picker title shows only the company name.
        var branchId = BranchCombo.SelectedValue as int?;
        var branchName = (BranchCombo.SelectedItem as CompanyBranch)?.Name;
        var win = new UserPickerWindow(co.Id, branchId, co.Name + (branchName == null ? "" : " · " + branchName)) { Owner = this };
        if (win.ShowDialog() == true && win.SelectedUsername != null)
        {
            UserBox.Text = win.SelectedUsername;
            PwdBox.Focus();
        }
    }

    private void Pwd_KeyDown(object sender, KeyEventArgs e)
    {
        // Marking the key as handled stops Enter from travelling further after the login attempt.
        if (e.Key == Key.Enter) { Login_Click(sender, e); e.Handled = true; }
    }

    private void Login_Click(object sender, RoutedEventArgs e)
    {
        HideError();
        var co = SelectedCompany;
        var username = UserBox.Text.Trim();
        if (co == null) { ShowError("Lütfen şirket seçiniz."); return; }
        if (username.Length == 0 || PwdBox.Password.Length == 0) { ShowError("Kullanıcı adı ve parolayı giriniz."); return; }

        // The button stays disabled for the whole attempt. The finally block re-enables it even
        // after an early return or an exception.
        LoginButton.IsEnabled = false;
        try
        {
            // The branch is optional here, so a company with no active branch can still be logged
            // into.
            var outcome = _login.Login(co.Code, BranchCombo.SelectedValue as int?, username, PwdBox.Password);
            if (outcome.Status == LoginStatus.CompanyNeedsSetup)
            {
                // The company row vanished since the list was read; a SysAdmin may set it up again.
                var setup = new CompanySetupWindow(outcome.NormalizedCompanyCode, outcome.User) { Owner = this };
                if (setup.ShowDialog() == true && setup.CreatedCompany != null) LoadCompanies(setup.CreatedCompany.Code);
                return;
            }
            // Any status other than success or company setup is reported with the service's
            // message, or with a generic text when the message is null.
            if (outcome.Status != LoginStatus.Success) { ShowError(outcome.Message ?? "Giriş yapılamadı."); return; }
            Enter(outcome);
        }
        catch (Exception ex) { ShowError(ex.Message); }
        finally { LoginButton.IsEnabled = true; }
    }

    /// <summary>Oturumu doldurur, lisansı denetler ve ana pencereyi açar.</summary>
    private void Enter(LoginOutcome o)
    {
        // A successful outcome is relied on to carry a company and a user, hence the
        // null-forgiving operators here and below.
        var company = o.Company!;
        // Session is cleared before filling, so no value from an earlier login survives.
        Session.Clear();
        Session.CurrentUser = o.User;
        Session.CurrentCompany = company;
        Session.CurrentBranch = o.Branch;
        Session.CurrentRoles = new UserRoleService().GetRoleNames(o.User!.Id);
        // Online lisansın canlılık kontrolü arka planda; girişi bekletmez.
        Task.Run(() => new LicenseService().OnlineHeartbeatAsync(company.Code, HardwareId.Current));

        // The license is read synchronously. If it is unusable, LicenseWindow may return a new
        // usable status that replaces it. Closing that window without one ends the login with
        // Session cleared.
        var lic = new LicenseService().GetStatus(company.Code, HardwareId.Current);
        if (!lic.IsUsable)
        {
            var win = new LicenseWindow(company.Code, company.Name, lic) { Owner = this };
            if (win.ShowDialog() != true || !win.Usable) { Session.Clear(); ShowError(lic.StateText); return; }
            lic = win.Status;
        }
        Session.CurrentLicense = lic;

        // İlk girişte (MustChangePassword) yeni parola istenir; vazgeçilirse giriş durur.
        if (o.User.MustChangePassword && new ChangePasswordWindow(o.User.Id) { Owner = this }.ShowDialog() != true)
        {
            Session.Clear(); ShowError("Parola değiştirilmeden giriş yapılamaz."); return;
        }

        // Bu makinenin KIOSK numarası şubede tanımlıysa ödeme araçları ona göre süzülür.
        if (o.Branch != null)
            Session.CurrentKioskId = new KioskService().GetByNo(o.Branch.Id, Session.CurrentKioskNo)?.Id;

        // Preferences are saved only here, after every check has passed, so a failed attempt never
        // overwrites the last good choices.
        _pref.CompanyCode = company.Code;
        _pref.BranchId = o.Branch?.Id;
        _pref.Username = o.User.Username;
        _pref.Theme = ThemeManager.Current.ToString();
        _pref.Save();

        // The main window is registered as the application's MainWindow and shown before this
        // window closes, so an open window remains.
        var main = new MainWindow();
        Application.Current.MainWindow = main;
        main.Show();
        Close();
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Application.Current.Shutdown();

    private void ShowError(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }
    private void HideError() => ErrorText.Visibility = Visibility.Collapsed;

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
