using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TouchPOS.Services;

namespace TouchPOS.Views;

/// <summary>
/// The bottom-corner alert when a new online order arrives. Toasts stack in the corner and close
/// after ten seconds, or when clicked, which opens the order.
/// Non-activating, so it never pulls focus off whatever the restaurant is doing.
/// </summary>
public static class NewOrderToast
{
    /// <summary>
    /// Every toast still on screen, oldest first, each with its slot in Tag. A new one sits in the
    /// lowest free slot, and each one removes itself here when it closes.
    /// </summary>
    private static readonly List<Window> Open = new();

    public static void Show(OnlineOrder o, System.Action onOpen)
    {
        var orange = new SolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x35));
        var card = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x29, 0x3B)),
            BorderBrush = orange,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18, 14, 18, 14),
            Width = 380,
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = "New online order " + o.Number, Foreground = Brushes.White, FontSize = 19, FontWeight = FontWeights.Bold });
        stack.Children.Add(new TextBlock
        {
            Text = string.Join("  ·  ", new[] { o.ServiceLabel, o.TotalLabel, o.CustomerName.Trim() }.Where(x => x.Length > 0)),
            Foreground = new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1)), FontSize = 14,
            Margin = new Thickness(0, 4, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis,
        });
        card.Child = stack;

        var w = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            Topmost = true, ShowActivated = false, ShowInTaskbar = false, ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight, Content = card,
        };
        // The toast closes before onOpen runs, so it is already out of Open when the orders screen
        // takes over.
        card.MouseLeftButtonUp += (_, _) => { w.Close(); onOpen(); };
        w.Loaded += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            w.Left = area.Right - w.ActualWidth - 16;
            // Measured in Loaded because ActualHeight is zero until layout. The slot is at least 1.
            // In slot 1 with a height of 80 the top is Bottom - 96. Slots are not repacked when a
            // lower toast closes; a new toast takes the lowest slot no open toast holds.
            w.Top = area.Bottom - (w.ActualHeight + 10) * (int)w.Tag - 6;   // stack upwards
        };
        w.Closed += (_, _) => Open.Remove(w);

        var timer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(10) };
        // Checking IsLoaded skips closing a toast the user has already clicked away. Stopping the
        // timer makes each toast time out once only.
        timer.Tick += (_, _) => { timer.Stop(); if (w.IsLoaded) w.Close(); };
        // Added before Show, because Loaded fires during Show and reads the slot.
        int slot = 1;
        while (Open.Any(t => (int)t.Tag == slot)) slot++;
        w.Tag = slot;
        Open.Add(w);
        w.Show();
        timer.Start();
    }
}
