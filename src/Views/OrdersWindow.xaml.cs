/*
 * Hosts the orders list and acts on its view model's requests. Taking payment shows a modal
 * payment dialog and, once confirmed, saves the order, reports the edit for online sync and
 * reloads the list. It then opens the cash drawer for cash payments and prints a receipt. Editing
 * opens a modal editor and reloads only if it saved.
 */
using System;
using System.Windows;
using TouchPOS.ViewModels;

namespace TouchPOS.Views;

public partial class OrdersWindow : Window
{
    public OrdersWindow(OrdersViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.RequestClose += Close;
        vm.TakePaymentRequested += async id =>
        {
            var order = App.Db.GetFullOrder(id); if (order == null) return;
            var settings = App.Db.GetSettings();
            var pay = new PaymentViewModel(order.Total, settings.Currency, allowNotPaid: false);
            new PaymentWindow(pay) { Owner = this }.ShowDialog();
            if (!pay.Confirmed) return;
            order.PaymentMethod = pay.Method;
            // The stored amount is capped at the order total, so a total of 8.50 paid with 10
            // records 8.50; the full tender appears only on the receipt.
            order.AmountPaid = Math.Min(pay.Tendered, order.Total);
            order.CompletedAt = DateTime.Now;
            App.Db.SaveOrder(order);
            Services.OnlineSyncService.OrderEdited(order.Id);
            vm.Load();
            if (pay.Method == Models.PaymentMethod.Cash)
                await Services.PrintService.OpenCashDrawerAsync(settings);
            // Re-reads the just-saved order for printing, falling back to the in-memory copy if
            // the lookup returns null.
            var fresh = App.Db.GetFullOrder(id) ?? order;
            fresh.AmountPaid = pay.Tendered;     // receipt shows the amount given + change due
            await Services.PrintService.PrintReceiptAsync(fresh, settings);
        };
        vm.EditRequested += (id, full) =>
        {
            var order = App.Db.GetFullOrder(id); if (order == null) return;
            var w = new EditOrderWindow(order, full) { Owner = this };
            w.ShowDialog();
            if (w.Saved) vm.Load();
        };
    }
}
