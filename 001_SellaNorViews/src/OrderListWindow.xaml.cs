/*
 * Lists the current branch's orders between two dates, optionally narrowed by status, and opens a
 * selected order in OrderDetailWindow. Load runs when the window first loads and again on Show,
 * each time reading the filter controls' current values.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

/// <summary>Sipariş listesi — durum / tarih süzgeçli, sipariş içeriği dökümü.</summary>
public partial class OrderListWindow : Window
{
    private readonly OrderService _orders = new();
    private readonly int _branchId;

    public OrderListWindow()
    {
        InitializeComponent();
        // Without a session branch, the id falls back to 0.
        _branchId = Session.CurrentBranch?.Id ?? 0;

        // Value -1 stands for all statuses, because Load filters only on values of 0 or more.
        StatusCombo.ItemsSource = new List<ComboItem>
        {
            new(-1, "Tümü"), new(0, "Açık"), new(1, "Kapandı"), new(2, "İptal"),
        };
        StatusCombo.SelectedIndex = 0;
        DateFrom.SelectedDate = System.DateTime.Today.AddDays(-7);
        DateTo.SelectedDate = System.DateTime.Today;
        Loaded += (_, _) => Load();
    }

    private Order? Selected => Grid.SelectedItem as Order;

    private void Load()
    {
        var list = _orders.GetOrders(_branchId,
            DateFrom.SelectedDate ?? System.DateTime.Today, DateTo.SelectedDate ?? System.DateTime.Today);
        var status = StatusCombo.SelectedValue as int?;
        // A null status also skips filtering. Choosing Kapandı (1) keeps only orders whose Status
        // casts to 1.
        if (status is >= 0) list = list.Where(o => (int)o.Status == status).ToList();
        Grid.ItemsSource = list;
        CountText.Text = $"{list.Count} sipariş";
    }

    private void Detail_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } o) { Dialog.Info("Bir sipariş seçin.", "Bilgi"); return; }
        // The detail window opens modally with this window as owner, which its DialogResult
        // handling relies on.
        new OrderDetailWindow(o.Id) { Owner = this }.ShowDialog();
    }

    private void Show_Click(object sender, RoutedEventArgs e) => Load();
    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
}
