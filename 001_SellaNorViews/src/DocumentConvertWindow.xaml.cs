/*
 * Shows the source-type documents that can still be converted to the target type and returns the
 * user's picks. The constructor loads the source list and keeps only documents with status
 * Onaylandi whose ids are not already converted to this target. Ok_Click copies the ids of the
 * selected rows into SelectedIds, refuses an empty selection and closes with DialogResult true.
 * Callers read SelectedIds afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SellaNor.Helpers;
using SellaNor.Services;
using WpfWindow = System.Windows.Window;
using WpfPoint = System.Windows.Point;
using WpfColor = System.Windows.Media.Color;
using WpfSize = System.Windows.Size;
using SellaNor.Models;

namespace SellaNor.Views
{
    /// <summary>
    /// Kaynak belgeyi hedef tipine çevir: sadece dönüştürülebilir (teklif/sipariş→irsaliye/fatura,
    /// irsaliye→fatura) ve henüz dönüştürülmemiş (Active) belgeler listelenir; çoklu seçilebilir.
    /// </summary>
    public partial class DocumentConvertWindow : WpfWindow
    {
        private readonly DocType _target, _source;
        private readonly DocumentService _docs = new();

        /// <summary>
        /// This list is filled only by Ok_Click.
        /// </summary>
        public List<int> SelectedIds { get; } = new();

        public DocumentConvertWindow(DocType target, DocType source)
        {
            InitializeComponent();
            _target = target; _source = source;
            TitleText.Text = $"{source.ToTr()} → {target.ToTr()}";
            SubText.Text = $"{source.ToTr()} seçip {target.ToTr()} oluşturun";

            // Holds the source ids that already have a document of this target type, so each
            // source is converted to a given target at most once.
            var converted = _docs.GetConvertedSourceIds(target); // bu hedefe zaten dönüştürülmüş kaynaklar
            // Sadece: belirtilen kaynak tipi + aktif + henüz bu hedefe dönüştürülmemiş.
            var list = _docs.GetList(source)
                .Where(d => d.Status == DocStatus.Onaylandi && !converted.Contains(d.Id))
                .ToList();
            Grid.ItemsSource = list;
        }

        private void Ok_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Clearing first keeps SelectedIds equal to the current grid selection on every click.
            SelectedIds.Clear();
            foreach (var it in Grid.SelectedItems)
                if (it is Document d) SelectedIds.Add(d.Id);
            // With nothing selected the dialog stays open and DialogResult is left unset.
            if (SelectedIds.Count == 0)
            {
                Dialog.Info("En az bir kaynak seçin.", "Bilgi");
                return;
            }
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e) { DialogResult = false; Close(); }

        private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); }
    }
}
