/*
 * Shows the online orders in a list with a detail panel for the selected one, and sends status
 * changes through OnlineOrdersService. The window rebuilds its list whenever the service raises
 * OrdersChanged, keeps the selection by order id, and detaches that handler when it closes. Every
 * status change goes through Run, whose _working flag allows one request at a time and keeps the
 * action buttons disabled while it is awaited. Current points at the most recently constructed
 * window until that window closes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TouchPOS.Models;
using TouchPOS.Services;

namespace TouchPOS.Views;

/// <summary>
/// The incoming-orders screen.
/// </summary>
public partial class OnlineOrdersWindow : Window
{
    /// <summary>
    /// The order the detail panel shows. Reload reads its Id to restore the selection after the
    /// list is rebuilt.
    /// </summary>
    private OnlineOrder? _selected;
    /// <summary>
    /// True while a status request is awaited. ShowDetail reads it so that switching orders
    /// mid-request keeps the buttons disabled.
    /// </summary>
    private bool _working;

    /// <summary>
    /// Each constructor sets this. On close it is cleared only if it still points at that window,
    /// so an older window closing leaves a newer one's reference in place.
    /// </summary>
    public static OnlineOrdersWindow? Current { get; private set; }

    public OnlineOrdersWindow()
    {
        InitializeComponent();
        Current = this;
        var settings = App.Db.GetSettings();
        AutoAcceptBox.IsChecked = settings.AutoAcceptOnlineOrders;
        LinkText.Text = OnlineOrdersService.IsLinked
            ? RestaurantLink.Subdomain + ".draterix.example"
            : "Not linked to a restaurant — Settings, DrateRix";
        OnlineOrdersService.OrdersChanged += Reload;
        Closed += (_, _) =>
        {
            // The static event would otherwise keep a reference to the closed window and keep
            // calling Reload on it.
            OnlineOrdersService.OrdersChanged -= Reload;
            if (Current == this) Current = null;
        };
        Reload();
        OnlineOrdersService.FetchAsync();
    }

    public void Select(int orderId)
    {
        // Does nothing if the id is not in the service's current list. Otherwise setting
        // SelectedItem raises SelectionChanged, which fills the detail panel.
        var o = OnlineOrdersService.Orders.FirstOrDefault(x => x.Id == orderId);
        if (o != null) OrderList.SelectedItem = o;
    }

    private void Reload()
    {
        var keep = _selected?.Id;
        // Pending orders come first, then higher ids within each group, e.g. pending 12, pending
        // 9, accepted 15.
        var list = OnlineOrdersService.Orders.OrderByDescending(o => o.IsPending).ThenByDescending(o => o.Id).ToList();
        OrderList.ItemsSource = list;
        EmptyText.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // With no previous selection the first pending order is picked. If the kept order is gone,
        // or nothing is pending, ShowDetail(null) hides the panel.
        var stillThere = keep.HasValue
            ? list.FirstOrDefault(o => o.Id == keep)
            : list.FirstOrDefault(o => o.IsPending);
        if (stillThere != null) OrderList.SelectedItem = stillThere;
        else ShowDetail(null);
    }

    private void OrderList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (OrderList.SelectedItem is OnlineOrder o) ShowDetail(o);
    }

    private void ShowDetail(OnlineOrder? o)
    {
        _selected = o;
        DetailPanel.Visibility = o == null ? Visibility.Collapsed : Visibility.Visible;
        PickText.Visibility = o == null ? Visibility.Visible : Visibility.Collapsed;
        if (o == null) return;

        DNumber.Text = o.Number;
        DStatus.Text = o.StatusLabel.ToUpperInvariant();
        // 125 seconds left shows as "2:05". The pattern match leaves the countdown empty when
        // AcceptSecondsLeft is null.
        DCountdown.Text = o.IsPending && o.AcceptSecondsLeft is int s
            ? $"accept within {s / 60}:{s % 60:00} or it is rejected" : "";
        DService.Text = o.ServiceLabel + "  ·  " + o.TimeLabel;
        DCustomer.Text = string.Join("   ", new[] { o.CustomerName, o.CustomerPhone }.Where(x => x != ""));
        DAddress.Text = o.Service == "delivery" ? o.DeliveryAddress : "";
        DNotes.Text = o.Notes != "" ? "Note: " + o.Notes : "";
        DItems.ItemsSource = o.Items;
        var parts = new List<string> { $"Subtotal £{o.Subtotal:0.00}" };
        if (o.DeliveryCharge > 0) parts.Add($"Delivery £{o.DeliveryCharge:0.00}");
        if (o.DiscountAmount > 0) parts.Add($"Discount -£{o.DiscountAmount:0.00}");
        DTotals.Text = string.Join("    ", parts);
        DTotal.Text = "Total " + o.TotalLabel;
        DPayment.Text = o.PaymentLabel;

        AcceptBtn.Visibility = o.IsPending ? Visibility.Visible : Visibility.Collapsed;
        RejectBtn.Visibility = o.IsDone ? Visibility.Collapsed : Visibility.Visible;
        NextBtn.Visibility = Visibility.Collapsed;

        // Stage buttons appear only after an order has left pending and was not rejected. The
        // current stage is drawn blue, and clicking it does nothing.
        var editable = !o.IsPending && o.Status != "rejected";
        StagesTitle.Visibility = StagesPanel.Visibility = editable ? Visibility.Visible : Visibility.Collapsed;
        StagesPanel.Children.Clear();
        if (editable)
        {
            foreach (var (status, label) in o.Stages)
            {
                var current = o.Status == status;
                var b = Ui.Button(new TextBlock
                {
                    Text = label, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
                    FontSize = 14, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
                }, current ? "#1565C0" : "#37474F", async () => { if (!current) await Run(status, "Updating..."); }, 60, null, 14);
                b.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
                b.Margin = new Thickness(0, 0, 8, 0);
                StagesPanel.Children.Add(b);
            }
        }
        PrintBtn.Visibility = o.IsPending || o.Status == "rejected" ? Visibility.Collapsed : Visibility.Visible;
        DMessage.Text = "";
        // The stage buttons were just rebuilt and start enabled, so this reapplies the disabled
        // state if a request is still running.
        SetEnabled(!_working);
    }

    private void SetEnabled(bool on)
    {
        AcceptBtn.IsEnabled = RejectBtn.IsEnabled = NextBtn.IsEnabled = PrintBtn.IsEnabled = on;
        foreach (var child in StagesPanel.Children) ((UIElement)child).IsEnabled = on;
    }

    private async Task Run(string status, string doing)
    {
        // A second click while a request is awaited returns at once, so requests never overlap.
        if (_selected == null || _working) return;
        _working = true;
        SetEnabled(false);
        DMessage.Text = doing;
        // A null result means success and clears the message. Any returned text is shown as the
        // error.
        var error = await OnlineOrdersService.UpdateStatusAsync(_selected, status, "");
        _working = false;
        SetEnabled(true);
        DMessage.Text = error ?? "";
    }

    private async void AcceptClick(object sender, RoutedEventArgs e) => await Run("accepted", "Accepting...");
    private async void NextClick(object sender, RoutedEventArgs e)
    {
        if (_selected?.NextStep is { } step) await Run(step.Value, "Updating...");
    }

    private async void RejectClick(object sender, RoutedEventArgs e)
    {
        if (_selected == null) return;
        // Cash orders leave the refund line out of the confirmation.
        var refund = _selected.PaymentMethod == "cash" ? "" : "\n\nA card payment is refunded to the customer.";
        if (MessageBox.Show("Reject order " + _selected.Number + "? The customer is told it was rejected." + refund,
                "Reject order", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await Run("rejected", "Rejecting...");
    }

    private async void PrintClick(object sender, RoutedEventArgs e)
    {
        if (_selected == null) return;
        DMessage.Text = "Printing...";
        // Printing does not set _working, so the other buttons stay enabled while it runs.
        await OnlineOrdersService.PrintAsync(_selected);
        DMessage.Text = "";
    }

    private void AutoAcceptClick(object sender, RoutedEventArgs e)
    {
        // Settings are read fresh before saving, so only this flag differs from what the database
        // holds.
        var s = App.Db.GetSettings();
        s.AutoAcceptOnlineOrders = AutoAcceptBox.IsChecked == true;
        App.Db.SaveSettings(s);
    }

    private void RefreshClick(object sender, RoutedEventArgs e) => OnlineOrdersService.FetchAsync();
    private void CloseClick(object sender, RoutedEventArgs e) => Close();
}
