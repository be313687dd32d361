/*
 * Collects refund details for one order line: how much to refund, whether the goods go back to
 * stock or are written off, and which payment method and instrument the payment is reversed to.
 * The constructor caps the quantity at the line's refundable amount and prefills it. Picking a
 * method reloads the instrument list with the active instruments of the dialog's branch. Ok_Click
 * checks the input and only then fills the public properties and sets DialogResult to true, so
 * callers should read them only after a true result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

/// <summary>Sipariş iade modalı: iade miktarı, stoğa dön/fire, ödeme aracına ters ödeme.</summary>
public partial class RefundDialog : Window
{
    private readonly int _branchId;
    /// <summary>
    /// Upper bound for the refund quantity, copied from the line's RefundableQty when the dialog
    /// opens.
    /// </summary>
    private readonly decimal _maxQty;

    public decimal RefundQty { get; private set; }
    public bool ReturnToStock { get; private set; }
    public PaymentKind Kind { get; private set; }
    public int? InstrumentId { get; private set; }

    public RefundDialog(OrderLine line, int branchId)
    {
        InitializeComponent();
        _branchId = branchId;
        _maxQty = line.RefundableQty;

        TitleText.Text = "İade · " + line.ProductName;
        SubText.Text = $"İade edilebilir: {_maxQty:0.###} adet · birim {line.UnitPrice:N2} ₺";
        // Written with the invariant culture so that Ok_Click, which also parses with the
        // invariant culture, reads the prefilled text back as the same number.
        QtyBox.Text = _maxQty.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        KindCombo.ItemsSource = new List<ComboItem>
        {
            new(1, "Stoğa İade (kullanılabilir)"),
            new(0, "Fire (çöp, stoğa dönmez)")
        };
        KindCombo.SelectedIndex = 0;

        MethodCombo.ItemsSource = new List<ComboItem>
        {
            new((int)PaymentKind.Nakit, "Nakit"),
            new((int)PaymentKind.KrediKarti, "Kredi Kartı"),
            new((int)PaymentKind.YemekCeki, "Yemek Çeki"),
        };
        MethodCombo.SelectedIndex = 0;

        Loaded += (_, _) => QtyBox.Focus();
    }

    private void Method_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Returns without touching the instrument list when the selected value is not an int, such
        // as when nothing is selected.
        if (MethodCombo.SelectedValue is not int mv) return;
        var method = (PaymentKind)mv;
        // Each method loads from its own service and keeps only active entries of this branch; any
        // other method gives an empty list.
        List<ComboItem> items = method switch
        {
            PaymentKind.Nakit => new CashRegisterService().GetAll()
                .Where(x => x.IsActive && x.BranchId == _branchId)
                .Select(x => new ComboItem(x.Id, x.Name)).ToList(),
            PaymentKind.KrediKarti => new PosService().GetAll()
                .Where(x => x.IsActive && x.BranchId == _branchId)
                .Select(x => new ComboItem(x.Id, x.Name)).ToList(),
            PaymentKind.YemekCeki => new MealVoucherAccountService().GetAll()
                .Where(x => x.IsActive && x.BranchId == _branchId)
                .Select(x => new ComboItem(x.Id, x.Name)).ToList(),
            _ => new List<ComboItem>(),
        };
        InstrumentCombo.ItemsSource = items;
        // With no matching instruments nothing is selected, so Ok_Click stops at the instrument
        // check.
        if (items.Count > 0) InstrumentCombo.SelectedIndex = 0;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        // Commas are turned into dots first, so "1,5" parses as 1.5; zero, negative or unparsable
        // text is rejected.
        if (!decimal.TryParse(QtyBox.Text.Replace(',', '.'),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var qty) || qty <= 0)
        { Err("Geçerli bir miktar girin."); return; }
        // For example, with 2.5 refundable, entering 3 shows this error and keeps the dialog open.
        if (qty > _maxQty) { Err($"En fazla {_maxQty:0.###} iade edilebilir."); return; }
        if (InstrumentCombo.SelectedValue is not int inst) { Err("İade aracı (kasa/POS/hesap) seçin."); return; }

        RefundQty = qty;
        // Only the entry with value 1 means return to stock; value 0 is a write-off.
        ReturnToStock = (KindCombo.SelectedValue as int?) == 1;
        // Falls back to cash when no method is selected.
        Kind = (PaymentKind)(MethodCombo.SelectedValue ?? (int)PaymentKind.Nakit);
        InstrumentId = inst;
        DialogResult = true;
        Close();
    }

    private void Err(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }
    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
}
