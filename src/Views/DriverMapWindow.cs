using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using TouchPOS.Services;

namespace TouchPOS.Views;

/// <summary>
/// Where the drivers are: a pin per driver on a plain canvas scaled to the drivers shown, beside a
/// list of the same drivers with their open stops.
/// </summary>
public class DriverMapWindow : Window
{
    private readonly Canvas _map;
    private readonly StackPanel _list;
    private readonly TextBlock _error;
    /// <summary>
    /// Kept when a reload fails, so the last known positions stay on screen under the error.
    /// </summary>
    private List<LiveDriver> _drivers = new();

    public DriverMapWindow()
    {
        Title = "Driver map";
        WindowState = WindowState.Maximized;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Background = Ui.Hex("#1D1D21");
        // An icon that fails to load is ignored so the window still opens.
        try { Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/app.ico")); } catch { }

        var root = new DockPanel();

        var top = new DockPanel { Background = Ui.Hex("#26262B"), Height = 62, LastChildFill = false };
        var title = Ui.Text("DRIVER MAP", 20, true, "#FFFFFF", new Thickness(16, 0, 0, 0));
        title.FontWeight = FontWeights.Black;
        title.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(title, Dock.Left);
        var close = Ui.Button("CLOSE", "#37474F", Close, 44, 120, 16);
        close.Margin = new Thickness(0, 0, 16, 0);
        var reload = Ui.Button("REFRESH", "#2196F3", async () => await LoadAsync(), 44, 120, 16);
        reload.Margin = new Thickness(0, 0, 8, 0);
        // Both dock right; CLOSE is added first so it sits at the far edge.
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(reload, Dock.Right);
        top.Children.Add(title);
        top.Children.Add(close);
        top.Children.Add(reload);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        _error = Ui.Text("", 15, true, "#FF9800", new Thickness(20, 10, 20, 0));
        _error.Visibility = Visibility.Collapsed;
        DockPanel.SetDock(_error, Dock.Top);
        root.Children.Add(_error);

        var body = new Grid { Margin = new Thickness(20) };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(380) });

        _map = new Canvas { ClipToBounds = true };
        // The pins are placed from the canvas size, so they are laid out again whenever it changes.
        _map.SizeChanged += (_, _) => RenderMap();
        body.Children.Add(new Border { Background = Ui.Hex("#26262B"), CornerRadius = new CornerRadius(12), Child = _map });

        _list = new StackPanel();
        var scroll = new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, PanningMode = PanningMode.VerticalOnly, Margin = new Thickness(16, 0, 0, 0) };
        Grid.SetColumn(scroll, 1);
        body.Children.Add(scroll);
        root.Children.Add(body);

        Content = root;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var (drivers, error) = await DriverLocations.LoadAsync();
        if (drivers != null) _drivers = drivers;
        _error.Text = error ?? "";
        _error.Visibility = error != null ? Visibility.Visible : Visibility.Collapsed;
        RenderMap();
        RenderList();
    }

    private void RenderMap()
    {
        _map.Children.Clear();
        double w = _map.ActualWidth, h = _map.ActualHeight;
        if (_drivers.Count == 0 || w <= 0 || h <= 0) return;

        // The view spans the drivers' own positions, with a small minimum so that one driver, or
        // drivers at the same spot, sit in the middle instead of dividing by zero.
        const double minSpan = 0.005;
        double minLat = _drivers.Min(d => d.Lat), maxLat = _drivers.Max(d => d.Lat);
        double minLng = _drivers.Min(d => d.Lng), maxLng = _drivers.Max(d => d.Lng);
        double latSpan = Math.Max(maxLat - minLat, minSpan), lngSpan = Math.Max(maxLng - minLng, minSpan);
        double midLat = (minLat + maxLat) / 2, midLng = (minLng + maxLng) / 2;
        // A margin keeps the pins and their labels inside the canvas.
        const double pad = 80;
        double usableW = Math.Max(w - 2 * pad, 1), usableH = Math.Max(h - 2 * pad, 1);

        foreach (var d in _drivers)
        {
            // North is up: a higher latitude gives a smaller y.
            double x = pad + ((d.Lng - midLng) / lngSpan + 0.5) * usableW;
            double y = pad + ((midLat - d.Lat) / latSpan + 0.5) * usableH;

            var dot = new Ellipse { Width = 24, Height = 24, Fill = Ui.Hex(d.ColorHex), Stroke = Brushes.White, StrokeThickness = 3 };
            Canvas.SetLeft(dot, x - 12);
            Canvas.SetTop(dot, y - 12);
            _map.Children.Add(dot);

            var label = new StackPanel();
            label.Children.Add(Ui.Text(d.Name, 15, true));
            label.Children.Add(Ui.Text(d.AgeText + "  ·  " + Stops(d), 12, false, "#B0BEC5"));
            var tag = new Border { Background = Ui.Hex("#CC1D1D21"), CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 4, 8, 4), Child = label };
            // Labels in the right half hang to the left of their pin, so they stay on the canvas.
            if (x > w / 2) Canvas.SetRight(tag, w - x + 16); else Canvas.SetLeft(tag, x + 16);
            Canvas.SetTop(tag, y - 20);
            _map.Children.Add(tag);
        }
    }

    private void RenderList()
    {
        _list.Children.Clear();
        if (_drivers.Count == 0)
        {
            // With an error the banner above already says why; without one the site answered
            // but nobody is out.
            if (_error.Visibility != Visibility.Visible)
                _list.Children.Add(Ui.Text("No drivers on the road right now.", 15, false, "#90A4AE"));
            return;
        }
        foreach (var d in _drivers)
        {
            var card = new StackPanel();
            var head = new DockPanel();
            var dot = new Ellipse { Width = 16, Height = 16, Fill = Ui.Hex(d.ColorHex), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(dot, Dock.Left);
            head.Children.Add(dot);
            var age = Ui.Text(d.AgeText, 13, false, "#B0BEC5");
            age.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(age, Dock.Right);
            head.Children.Add(age);
            head.Children.Add(Ui.Text(d.Name, 17, true));
            card.Children.Add(head);
            card.Children.Add(Ui.Text(Stops(d), 13, true, d.IsDelivering ? "#81C784" : "#90A4AE", new Thickness(26, 4, 0, 0)));
            foreach (var (order, address) in d.Stops)
                card.Children.Add(Ui.Text("#" + order + "  ·  " + address, 13, false, "#CFD8DC", new Thickness(26, 2, 0, 0)));
            _list.Children.Add(new Border { Background = Ui.Hex("#26262B"), CornerRadius = new CornerRadius(12), Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 10), Child = card });
        }
    }

    private static string Stops(LiveDriver d) => d.Stops.Count switch { 0 => "no open stops", 1 => "1 open stop", var n => $"{n} open stops" };
}
