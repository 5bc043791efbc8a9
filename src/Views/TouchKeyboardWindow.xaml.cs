using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace TouchPOS.Views
{
    // Our own on-screen keyboard: a window that never takes focus, placed at the top or
    // bottom of the work area. It drives the target field through its caret, so a value
    // can be edited in the middle. Closing it only hides it.

    /// <summary>One shared keyboard window that types into whichever <see cref="TextBox"/>
    /// it is currently aimed at, replacing the selection or inserting at the caret.</summary>
    public partial class TouchKeyboardWindow : Window
    {
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000;

        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hwnd, int index);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hwnd, int index, int value);

        /// <summary>The `NoActivate` extended style keeps the window from stealing focus,
        /// so the target TextBox keeps its caret while keys are tapped.</summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            IntPtr h = new WindowInteropHelper(this).Handle;
            // Reads the current extended style first and ORs the flag in, so the styles WPF
            // already set are kept.
            SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE) | WS_EX_NOACTIVATE);
        }

        public TextBox? Target { get; set; }
        private bool _shifted;   // true = letters uppercase (default)
        private bool _capsLock;  // true = sticky caps (double-tap Shift)
        private DateTime _lastShiftTap = DateTime.MinValue;

        public TouchKeyboardWindow()
        {
            InitializeComponent();
            // Start with caps lock on.
            _capsLock = true;
            _shifted = true;
            // The key buttons exist in the visual tree only once the window has loaded, so the
            // labels are set then.
            Loaded += (_, _) => UpdateShiftState();
        }

        private void Key_Click(object sender, RoutedEventArgs e)
        {
            if (Target == null) return;
            // Each key carries its value in its Tag; a key whose Tag is not a string throws here.
            string tag = (string)((Button)sender).Tag;
            // The selection is read before the edit, because setting Text resets the caret.
            int pos = Target.SelectionStart, len = Target.SelectionLength;
            string cur = Target.Text;
            switch (tag)
            {
                case "BS":
                    if (len > 0) { Replace(pos, len, ""); }
                    else if (pos > 0) { Target.Text = cur.Remove(pos - 1, 1); Target.SelectionStart = pos - 1; }
                    break;
                case "SP": Replace(pos, len, " "); break;
                case "ENT": Replace(pos, len, "\n"); break;
                // Unlike the other keys, this wipes the whole field, not just the selection.
                case "CLR": Target.Text = ""; Target.SelectionStart = 0; break; // clear-the-whole-field button
                case "SHIFT":
                {
                    var now = DateTime.Now;
                    // A fast double-tap toggles caps lock; a single tap turns caps lock off,
                    // or else flips shift for the next letter.
                    if ((now - _lastShiftTap).TotalMilliseconds < 400)
                    {
                        _capsLock = !_capsLock;
                        _shifted = _capsLock;
                        _lastShiftTap = DateTime.MinValue;
                    }
                    else
                    {
                        // A single tap while caps lock is on leaves both caps lock and shift off.
                        if (_capsLock) { _capsLock = false; _shifted = false; }
                        else _shifted = !_shifted;
                        _lastShiftTap = now;
                    }
                    UpdateShiftState();
                    break;
                }
                default:
                    string ch = _shifted ? tag.ToUpper() : tag.ToLower();
                    // Only single-character non-letter tags bypass case; longer tags are still
                    // upper- or lower-cased.
                    if (tag.Length == 1 && !char.IsLetter(tag[0])) ch = tag; // punctuation keys stay themselves either way
                    Replace(pos, len, ch);
                    // single-tap auto-decap, like iOS (stays caps while caps-lock is on)
                    if (tag.Length == 1 && char.IsLetter(tag[0]) && _shifted && !_capsLock) { _shifted = false; UpdateShiftState(); }
                    break;
            }
        }

        /// <summary>Letter keys show what they'll type; the shift key's colour shows the shift state.</summary>
        private void UpdateShiftState()
        {
            // Walks the whole visual tree, so any Button whose Tag is one letter is relabelled.
            foreach (Button b in FindVisualChildren<Button>(this))
            {
                string? t = b.Tag as string;
                if (t != null && t.Length == 1 && char.IsLetter(t[0]))
                    b.Content = _shifted ? t.ToUpper() : t.ToLower();
            }
            ShiftBtn.Background = new System.Windows.Media.SolidColorBrush(_capsLock
                ? System.Windows.Media.Color.FromRgb(0x19, 0x76, 0xD2) /* blue: caps lock on */
                : (_shifted ? System.Windows.Media.Color.FromRgb(0xF5, 0x7F, 0x17) : System.Windows.Media.Color.FromRgb(0x2E, 0x2E, 0x34)));
        }

        /// <summary>
        /// Removes the selected span, inserts at its start and leaves a bare caret after the
        /// inserted text, e.g. "abcd" with "bc" selected and "X" gives "aXd" with the caret at 2.
        /// </summary>
        private void Replace(int pos, int len, string insert) { if (Target == null) return; Target.Text = Target.Text.Remove(pos, len).Insert(pos, insert); Target.SelectionStart = pos + insert.Length; Target.SelectionLength = 0; }
        private void Close_Click(object sender, RoutedEventArgs e) { Hide(); }

        /// <summary>One shared instance, re-aimed at the latest box.</summary>
        private static TouchKeyboardWindow? _shared;

        /// <summary>Shows the shared keyboard aimed at the given box. It sits at the top of the
        /// work area if the box is in the lower half, otherwise at the bottom.</summary>
        public static void ShowFor(TextBox box)
        {
            // Created lazily and then reused; Close_Click only hides it, so this instance lives
            // on.
            if (_shared == null) _shared = new TouchKeyboardWindow();
            _shared.Target = box;
            var work = SystemParameters.WorkArea; // avoid the taskbar
            _shared.Width = Math.Min(1200, work.Width);
            _shared.Left = work.Left + (work.Width - _shared.Width) / 2;
            // Put it where there's room: at the bottom if the box is in the top half.
            double boxBottom; try { boxBottom = box.PointToScreen(new System.Windows.Point(0, box.ActualHeight / 2)).Y / Math.Max(.1, VisualTreeHelper.GetDpi(box).DpiScaleY); } catch { boxBottom = work.Bottom; }
            // A box in the lower half puts the keyboard 56 DIPs below the top of the work area;
            // otherwise it sits flush with the bottom.
            _shared.Top = boxBottom > work.Top + work.Height / 2 ? work.Top + 56 : work.Bottom - _shared.Height;
            if (!_shared.IsVisible) _shared.Show();
        }

        /// <summary>Hides the shared keyboard if it is aimed at this box.</summary>
        public static void HideIfFor(TextBox box)
        {
            // Only hides when aimed at this box, so a box losing focus after another took the
            // keyboard leaves it open.
            if (_shared != null && _shared.Target == box) { _shared.Hide(); _shared.Target = null; }
        }

        private static System.Collections.Generic.IEnumerable<T> FindVisualChildren<T>(System.Windows.DependencyObject parent) where T : System.Windows.DependencyObject
        {
            if (parent == null) yield break;
            for (int i = 0, n = VisualTreeHelper.GetChildrenCount(parent); i < n; i++)
            {
                var c = VisualTreeHelper.GetChild(parent, i);
                if (c is T t) yield return t;
                foreach (var g in FindVisualChildren<T>(c)) yield return g;
            }
        }
    }
}
