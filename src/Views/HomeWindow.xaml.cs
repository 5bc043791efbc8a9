/*
 * Runs the home screen. Staff tiles log staff in, with a PIN prompt when the staff member has a
 * PIN. Order types chosen in the view model open the order screen. Buttons open the cash drawer,
 * settings, reports and other dialogs. Two indicators stay live while the window is open: an
 * online-orders badge driven by a static service event, and an offline-licence strip polled by a
 * timer; both are unhooked when the window closes. CheckPin is shared with the order screen to
 * gate settings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TouchPOS.Models;
using TouchPOS.ViewModels;
using TouchPOS.Services;

namespace TouchPOS.Views;

public partial class HomeWindow : Window
{
    private readonly HomeViewModel _vm;

    public HomeWindow()
    {
        InitializeComponent();
        _vm = new HomeViewModel();
        DataContext = _vm;

        // LaunchMain runs when the view model reports a chosen order type, and it may close this
        // window.
        _vm.OrderSelected += LaunchMain;
        // OrdersChanged is static, so it would keep this closed window alive and keep updating its
        // controls unless it is unsubscribed on Closed.
        OnlineOrdersService.OrdersChanged += UpdateOnlineBadge;
        Closed += (_, _) => OnlineOrdersService.OrdersChanged -= UpdateOnlineBadge;
        // Sets the badge now, so it is correct before any change event arrives.
        UpdateOnlineBadge();

        // Menu on/off toggle shows only when RestaurantLink is configured.
        MenuOnOffButton.Visibility = RestaurantLink.Url("") != null
            ? Visibility.Visible : Visibility.Collapsed;

        // Keep the offline grace-period strip in sync.
        var offlineTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // Polls every 5 seconds; UpdateOffline is also called once below, so the strip is right
        // before the first tick.
        offlineTimer.Tick += (_, _) => UpdateOffline();
        offlineTimer.Start();
        // Stops the timer so it no longer ticks against a closed window.
        Closed += (_, _) => offlineTimer.Stop();
        UpdateOffline();
    }

    /// <summary>
    /// A null OfflineUntil means no grace period is running, so the strip is hidden; otherwise it
    /// shows the deadline.
    /// </summary>
    private void UpdateOffline()
    {
        var until = LicenseService.Instance.OfflineUntil;
        OfflineBar.Visibility = until == null ? Visibility.Collapsed : Visibility.Visible;
        // Uses en-GB whatever the machine culture: short day name, day, short month and 24-hour
        // time.
        if (until != null)
            OfflineText.Text = "Offline — no internet. " +
                $"TouchPOS keeps working; connect before {until.Value.ToString("ddd d MMM HH:mm", System.Globalization.CultureInfo.GetCultureInfo("en-GB"))} to check the licence";
    }

    private void UpdateOnlineBadge()
    {
        // At zero the badge is collapsed but its text is still set to 0. The brush uses one fixed
        // colour when any order is pending and the other when none are.
        int n = OnlineOrdersService.PendingCount;
        OnlineBadge.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        OnlineBadgeText.Text = n.ToString();
        OnlineBrush.Color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(n > 0 ? "#E94560" : "#00695C");
    }

    private void DrawerClick(object sender, RoutedEventArgs e)
    {
        PrintService.OpenCashDrawerAsync(App.Db.GetSettings());
        // With nobody logged in, the log entry is attributed to Admin.
        App.Db.LogCashDrawerOpen(App.CurrentStaff?.Name ?? "Admin");
    }

    private void OnlineClick(object sender, RoutedEventArgs e) => App.ShowOnlineOrders();

    private void MenuOnOffClick(object sender, RoutedEventArgs e)
        => new MenuOnOffWindow { Owner = this }.ShowDialog();

    private void StaffTileClick(object sender, RoutedEventArgs e)
    {
        // The tile's Tag carries its Staff; clicks from anything else are ignored.
        if (sender is Button button && button.Tag is Staff staff)
        {
            // If the staff member has no PIN, log them in directly
            if (string.IsNullOrEmpty(staff.Pin))
            {
                _vm.LoginStaff(staff);
                return;
            }

            // The PIN window checks the entry against this staff member's own PIN. ShowDialog
            // blocks until it closes, and only a confirmed entry logs them in, so cancelling
            // changes nothing.
            var pinVm = new PinViewModel(staff.Pin);
            var pinWindow = new PinWindow(pinVm) { Owner = this };
            pinWindow.ShowDialog();
            if (pinVm.Confirmed)
            {
                _vm.LoginStaff(staff);
            }
        }
    }

    /// <summary>
    /// Handles OrderSelected. An early return leaves this window open with no order started.
    /// </summary>
    private void LaunchMain(OrderType orderType)
    {
        Customer? selectedCustomer = null;
        // For delivery orders, open the customer picker first.
        if (orderType == OrderType.Delivery)
        {
            var custVm = new CustomerViewModel();
            var custWin = new CustomerWindow(custVm);
            custWin.ShowDialog();
            if (custVm.ChosenCustomer == null) return;   // cancelled
            selectedCustomer = custVm.ChosenCustomer;
        }

        var mainWindow = new MainWindow();
        // Order type and customer are set before Show, so they are in place before MainWindow's
        // Loaded handler runs. If the DataContext is not a MainViewModel, the order screen opens
        // without them.
        if (mainWindow.DataContext is MainViewModel mvm)
        {
            mvm.OrderType = orderType;
            if (selectedCustomer != null) mvm.CurrentCustomer = selectedCustomer;
        }
        // The order screen is shown before this window closes, so an open window always remains.
        mainWindow.Show();
        Close();
    }

    private void SettingsClick(object sender, RoutedEventArgs e)
    {
        // Settings stay closed if the admin PIN prompt is not confirmed.
        if (!CheckPin()) return;
        new SettingsWindow(new SettingsViewModel()) { Owner = this }.ShowDialog();
        _vm.Reload();   // refresh order-type avail flags in case they changed
    }

    private void ReportsClick(object sender, RoutedEventArgs e)
    {
        new ReportsWindow(new ReportsViewModel()) { Owner = this }.ShowDialog();
    }

    private void DispatchClick(object sender, RoutedEventArgs e)
        => new DispatchWindow { Owner = this }.ShowDialog();

    private void MapClick(object sender, RoutedEventArgs e)
        => new DriverMapWindow { Owner = this }.ShowDialog();

    private void OrdersClick(object sender, RoutedEventArgs e)
        => new OrdersWindow(new OrdersViewModel()) { Owner = this }.ShowDialog();

    /// <summary>
    /// Static so MainWindow can gate its settings too. An empty admin PIN grants access with no
    /// prompt; otherwise the result is whatever the modal PIN dialog confirmed. Settings are read
    /// on each call, so a changed PIN applies at the next check.
    /// </summary>
    internal static bool CheckPin()
{
    var settings = App.Db.GetSettings();
    string correctPin = settings.AdminPin;

    if (string.IsNullOrEmpty(correctPin))
        return true;

    var vm = new PinViewModel(correctPin);
    var win = new PinWindow(vm);
    win.ShowDialog();

    return vm.Confirmed;
}

    private void MinimiseClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void ExitClick(object sender, RoutedEventArgs e) => Application.Current.Shutdown();
}
