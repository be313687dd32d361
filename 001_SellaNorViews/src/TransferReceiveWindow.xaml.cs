/*
 * Lets a user record how much of each line of a transfer document has arrived. The constructor
 * loads the lines and proposes the outstanding amount for each one. OK validates the edited
 * amounts and posts them in one ReceiveTransfer call, skipping lines left at zero. The window
 * closes with a true DialogResult only after posting succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SellaNor.Helpers;
using SellaNor.Services;

namespace SellaNor.Views
{
    public partial class TransferReceiveWindow : Window
    {
        private readonly DocumentService _docs = new DocumentService();
        private readonly DocumentPostingService _posting = new DocumentPostingService();
        private readonly int _docId;

        public TransferReceiveWindow(int docId)
        {
            InitializeComponent();
            _docId = docId;
            var doc = _docs.GetById(docId);
            SubText.Text = doc == null ? "" : $"{doc.FisNo} · {doc.DateText}";

            // The default receipt is the remaining quantity clamped at zero. For example, Qty 10
            // with 4 already received proposes 6, while an over-received line proposes 0.
            Grid.ItemsSource = _docs.GetLines(docId).Select(l => new ReceiveLineVM
            {
                LineId = l.Id,
                ProductName = l.ProductName ?? l.ProductCode,
                Qty = l.Qty,
                AlreadyReceived = l.ReceivedQty,
                ThisReceipt = Math.Max(0, l.Qty - l.ReceivedQty)
            }).ToList();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Commits any cell still in edit mode, so the typed value reaches ThisReceipt before
            // it is read.
            Grid.CommitEdit();
            var map = new Dictionary<int, decimal>();
            foreach (var item in Grid.Items)
            {
                if (item is ReceiveLineVM vm && vm.ThisReceipt > 0)
                {
                    // A single over-limit line aborts the whole receipt, so no lines are posted.
                    if (vm.ThisReceipt > vm.Remaining)
                    {
                        Dialog.Warn($"{vm.ProductName}: kalan {vm.Remaining:N2}'den fazla teslim alınamaz.", "Uyarı");
                        return;
                    }
                    map[vm.LineId] = vm.ThisReceipt;
                }
            }
            if (map.Count == 0) { Dialog.Info("Teslim alınacak miktar girin.", "Bilgi"); return; }
            try
            {
                // Map keys are line ids and values are the amounts received now. On any exception
                // the window stays open and shows the error message.
                _posting.ReceiveTransfer(_docId, map, Session.CurrentUserId);
                Dialog.Success("Teslim alındı (hedef depoya giriş yapıldı).", "Başarılı");
                DialogResult = true;
                Close();
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

        private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
        }

        private class ReceiveLineVM
        {
            public int LineId { get; set; }
            public string ProductName { get; set; }
            public decimal Qty { get; set; }
            public decimal AlreadyReceived { get; set; }
            public decimal Remaining => Qty - AlreadyReceived;
            public decimal ThisReceipt { get; set; }
        }
    }
}
