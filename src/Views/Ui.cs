using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TouchPOS.Views
{
    /// <summary>Small helpers for building a touch-friendly UI in code (dialogs,
    /// cards, big buttons) so the manager windows can look consistent without a
    /// hand-written XAML resources file</summary>
    internal static class Ui
    {
        /// <summary>
        /// Accepts any string BrushConverter reads, such as "#26262B"; an unparseable string
        /// throws.
        /// </summary>
        public static SolidColorBrush Hex(string h) => (SolidColorBrush)new BrushConverter().ConvertFromString(h)!;

        public static TextBlock Text(string t, double size = 14, bool bold = false, string color = "#FFFFFF", Thickness? margin = null)
            => new TextBlock { Text = t, FontSize = size, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, Foreground = Hex(color), Margin = margin ?? new Thickness(0), TextWrapping = TextWrapping.Wrap };

        public static Button Button(object content, string bg, Action onClick, double height = 44, double? width = null, double fontSize = 14)
        {
            // Stretch is the default so that non-string content fills the button width.
            var b = new Button { Content = content, Height = height, FontSize = fontSize, FontWeight = FontWeights.Bold, Foreground = Brushes.White, Background = Hex(bg), BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand, HorizontalContentAlignment = HorizontalAlignment.Stretch };
            if (width.HasValue) b.Width = width.Value;
            // rounded template that dims when pressed or disabled, so every button
            // across the app looks the same
            b.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
@"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>
  <Border x:Name='bd' Background='{TemplateBinding Background}' CornerRadius='10' Padding='14,6'>
    <ContentPresenter HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='Center'/>
  </Border>
  <ControlTemplate.Triggers>
    <Trigger Property='IsPressed' Value='True'><Setter TargetName='bd' Property='Opacity' Value='0.75'/></Trigger>
    <Trigger Property='IsEnabled' Value='False'><Setter TargetName='bd' Property='Opacity' Value='0.4'/></Trigger>
  </ControlTemplate.Triggers>
</ControlTemplate>");
            // Plain text labels are centred instead of stretched.
            if (content is string) b.HorizontalContentAlignment = HorizontalAlignment.Center;
            b.Click += (_, _) => onClick();
            return b;
        }

        public static Window Window(string title, double width, double height)
        {
            var w = new Window { Title = title, Width = width, Height = height, WindowStartupLocation = WindowStartupLocation.CenterOwner, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, Background = Hex("#26262B"), BorderBrush = Hex("#3A3A41"), BorderThickness = new Thickness(1) };
            // A missing icon resource is ignored, so the window still opens.
            try { w.Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/app.ico")); } catch { } // taskbar/alt-tab icon
            return w;
        }

        /// <summary>Show a modal with a stack of buttons and block until one is chosen; returns the
        /// index (0-based) of the chosen option, or -1 if the window was closed without a choice</summary>
        public static int Choose(Window owner, string title, string message, params string[] options)
        {
            int result = -1;
            var w = Window(title, 520, 300);
            w.Owner = owner;
            // Height grows to fit however many options are given; the 300 is overridden.
            w.SizeToContent = SizeToContent.Height;
            var panel = new StackPanel { Margin = new Thickness(24) };
            panel.Children.Add(Text(title, 20, true, "#FFFFFF", new Thickness(0, 0, 0, 8)));
            if (message.Length > 0) panel.Children.Add(Text(message, 14, false, "#B0BEC5", new Thickness(0, 0, 0, 16)));
            for (int i = 0; i < options.Length; i++)
            {
                // Copies the loop variable so each click handler records its own index.
                int idx = i;
                // With a single option it is both first and last, so it takes the cancel colour.
                string color = (i == options.Length - 1) ? "#455A64" : (i == 0 ? "#2E7D32" : "#1976D2"); // last = cancel, first = safe confirm
                var b = Button(options[i], color, () => { result = idx; w.Close(); }, 52);
                b.Margin = new Thickness(0, 0, 0, 8);
                panel.Children.Add(b);
            }
            w.Content = panel;
            // Blocks until a button closes the window or it is closed in another way, which leaves
            // result at -1.
            w.ShowDialog();
            return result;
        }
    }
}
