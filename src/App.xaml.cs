using System.Windows;
using TouchPOS.Data;
using TouchPOS.Models;
using TouchPOS.Services;
using TouchPOS.Views;

namespace TouchPOS;

public partial class App : Application
{
    /// <summary>The till's database: touchpos.db in the working folder.</summary>
    public static Database Db => Database.Instance;

    /// <summary>The logged-in staff member, or null when nobody is logged in.</summary>
    public static Staff? CurrentStaff { get; set; }

    /// <summary>Shows a message on the UI thread; safe to call from a timer thread.</summary>
    public static void Notify(string text) =>
        Current?.Dispatcher.BeginInvoke(() => MessageBox.Show(text, "TouchPOS"));

    public static void ShowOnlineOrders()
    {
        if (OnlineOrdersWindow.Current is { } open)
        {
            if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
            open.Activate();
        }
        else new OnlineOrdersWindow().Show();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var state = await LicenseService.Instance.CheckOnLaunchAsync();
        bool allowed = state.Status == LicenseStatus.Valid
            || (state.Status == LicenseStatus.NoInternet && LicenseService.Instance.StartOffline());
        if (!allowed && new LicenseWindow(state).ShowDialog() != true) { Shutdown(); return; }

        LicenseService.Instance.LicenseBecameInvalid += s =>
        {
            if (new LicenseWindow(s).ShowDialog() != true) Shutdown();
        };
        LicenseService.Instance.StartPeriodicCheck();

        OnlineOrdersService.NewOrder += o => NewOrderToast.Show(o, () =>
        {
            ShowOnlineOrders();
            OnlineOrdersWindow.Current?.Select(o.Id);
        });
        OnlineOrdersService.OrdersChanged += AcceptOrderWindow.Refresh;
        OnlineOrdersService.Start();
        OnlineSyncService.StartRetryTimer();
        MenuSyncService.Start();
        BackOfficeCommands.Start();
        DispatchService.StartAutoSync();

        // From here on, closing the last window that is shown ends the program. The shared touch
        // keyboard only hides, so it does not keep the program running.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((loaded, _) =>
        {
            var window = (Window)loaded;
            window.Closed -= ShutdownIfNoWindowShown;
            window.Closed += ShutdownIfNoWindowShown;
        }));
        new HomeWindow().Show();
    }

    void ShutdownIfNoWindowShown(object? closed, EventArgs e)
    {
        if (!Windows.OfType<Window>().Any(w => w != closed && w.IsVisible)) Shutdown();
    }
}
