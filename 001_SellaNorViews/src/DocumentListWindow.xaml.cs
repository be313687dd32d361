/*
 * Lists the documents of one document type, filtered by a date range and search text, and runs
 * every toolbar action on the row selected in the grid. Each handler first checks that a row is
 * selected. It then opens a modal window or calls the posting service, and refreshes the grid
 * through Load on success. The type passed to the constructor decides which buttons appear, which
 * posting method runs and what the confirmation text says. Errors from the services are shown in a
 * dialog, and the list is left as it was.
 */
using System;
using System.Linq;
using System.Windows;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    /// <summary>
    /// Evrak listesi.
    /// Üst bar: Yeni, [Kaynaktan], Düzenle, İşle, [Teslim Al], İptal, Yazdır.
    /// Filtre: tarih aralığı + arama. DataGrid çift tık → düzenle (read-only incele).
    /// </summary>
    public partial class DocumentListWindow : Window
    {
        /// <summary>
        /// Fixed at construction; it sets the title, the optional Convert and Receive buttons, the
        /// posting branch and the PostEffect wording.
        /// </summary>
        private readonly DocType _type;
        private readonly DocumentService _docs = new DocumentService();
        private readonly DocumentPostingService _posting = new DocumentPostingService();

        public DocumentListWindow(DocType type)
        {
            InitializeComponent();
            _type = type;
            TitleText.Text = type.ToTr();
            // The default filter covers the last month up to today; opened on 15 March, it shows
            // documents from 15 February onward.
            DateFrom.SelectedDate = DateTime.Today.AddMonths(-1);
            DateTo.SelectedDate = DateTime.Today;

            // Only types that have a source type get the conversion button, and its label names
            // that source.
            var source = type.SourceType();
            if (source != null)
            {
                ConvertButton.Visibility = Visibility.Visible;
                ConvertButton.Content = "⇪ " + source.Value.ToTr() + "'den";
            }
            if (type == DocType.DepoTransfer)
                ReceiveButton.Visibility = Visibility.Visible;

            // The first query runs once the window has loaded, not inside the constructor.
            Loaded += (_, _) => Load();
        }

        /// <summary>
        /// Null when nothing is selected or the selected row is not a Document; every action
        /// handler checks for this before doing anything.
        /// </summary>
        private Document? Selected => Grid.SelectedItem as Document;

        private void Load()
        {
            var list = _docs.GetList(_type, DateFrom.SelectedDate, DateTo.SelectedDate,
                search: SearchBox.Text);
            Grid.ItemsSource = list;
            CountText.Text = $"{list.Count} evrak";
        }

        private void New_Click(object sender, RoutedEventArgs e)
        {
            var win = new DocumentEditWindow(_type) { Owner = this };
            if (win.ShowDialog() == true) Load();
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            var doc = Selected;
            if (doc == null) { Dialog.Info("Bir evrak seçin."); return; }
            // A non-draft document still opens in the edit window after the notice, because there
            // is no return here.
            if (doc.Status != DocStatus.Taslak)
                Dialog.Info("Onaylı/iptal evrak düzenlenemez. İncelemek için açılıyor; değişiklik için önce iptal edin.");
            var win = new DocumentEditWindow(_type, doc.Id) { Owner = this };
            if (win.ShowDialog() == true) Load();
        }

        /// <summary>
        /// Arms are tried in order: transfer and count come first, and RunsCari is checked before
        /// RunsStock, so a type that runs both gets the cari-plus-stock text.
        /// </summary>
        private string PostEffect => _type switch
        {
            DocType.DepoTransfer => "kaynak depodan çıkış yapılacak",
            DocType.Sayim => "sayım kesinleşip stok farkları işlenecek",
            _ when _type.RunsCari() => "cari + stok hareketleri oluşturulacak",
            _ when _type.RunsStock() => "stok hareketleri oluşturulacak",
            _ => "onaylanacak (defter çalışmaz)"
        };

        private void Post_Click(object sender, RoutedEventArgs e)
        {
            var doc = Selected;
            if (doc == null) { Dialog.Info("İşlenecek evrağı seçin."); return; }
            // Count documents use a different verb; it is lower-cased inside the question and
            // passed as the dialog's second argument.
            var verb = _type == DocType.Sayim ? "Kesinleştir" : "İşle";
            if (!Dialog.Confirm($"{doc.FisNo} {verb.ToLower()}? ({PostEffect})", verb)) return;
            try
            {
                // Transfers and counts each have their own posting method, and all other types go
                // through Post; if one throws, the grid is not reloaded.
                if (_type == DocType.DepoTransfer) _posting.PostTransfer(doc.Id, Session.CurrentUserId);
                else if (_type == DocType.Sayim) _posting.PostCount(doc.Id, Session.CurrentUserId);
                else _posting.Post(doc.Id, Session.CurrentUserId);
                Dialog.Success("Evrak işlendi.");
                Load();
            }
            catch (Exception ex) { Dialog.Error(ex.Message); }
        }

        private void Receive_Click(object sender, RoutedEventArgs e)
        {
            var doc = Selected;
            if (doc == null) { Dialog.Info("Teslim alınacak transferi seçin."); return; }
            var win = new TransferReceiveWindow(doc.Id) { Owner = this };
            if (win.ShowDialog() == true) Load();
        }

        private void CancelDoc_Click(object sender, RoutedEventArgs e)
        {
            var doc = Selected;
            if (doc == null) { Dialog.Info("İptal edilecek evrağı seçin."); return; }
            // The document is cancelled only after the user confirms; a failure leaves the list as
            // it was.
            if (!Dialog.Confirm(doc.FisNo + " iptal edilsin mi? (defter kayıtları geri alınacak)", "İptal")) return;
            try { _posting.Cancel(doc.Id, Session.CurrentUserId); Dialog.Success("Evrak iptal edildi."); Load(); }
            catch (Exception ex) { Dialog.Error(ex.Message); }
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            var doc = Selected;
            if (doc == null) { Dialog.Info("Yazdırılacak evrağı seçin."); return; }
            // The document is fetched again by id and its lines separately, so printing does not
            // use the grid row; if the fetch returns null, nothing happens.
            var full = _docs.GetById(doc.Id);
            if (full == null) return;
            // A missing company falls back to an empty name, while the branch name may be passed
            // as null.
            try { DocumentReceipt.Print(full, _docs.GetLines(doc.Id), Session.CurrentCompany?.Name ?? "", Session.CurrentBranch?.Name); }
            catch (Exception ex) { Dialog.Error(ex.Message, "Yazdırma"); }
        }

        private void Convert_Click(object sender, RoutedEventArgs e)
        {
            var source = _type.SourceType();
            if (source == null) return;
            var win = new DocumentConvertWindow(_type, source.Value) { Owner = this };
            // The draft is created only if the picker dialog returns true.
            if (win.ShowDialog() != true) return;
            try
            {
                var newId = _docs.CreateDraftFromSources(_type, win.SelectedIds, Session.CurrentUserId);
                var edit = new DocumentEditWindow(_type, newId) { Owner = this };
                // The list reloads whatever the edit window returns, since the draft already
                // exists once CreateDraftFromSources succeeds.
                edit.ShowDialog();
                Load();
            }
            catch (Exception ex) { Dialog.Error(ex.Message); }
        }

        private void Show_Click(object sender, RoutedEventArgs e) => Load();
        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
        private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Dragging the header moves the borderless window while the left button is held.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
        }
    }
}
