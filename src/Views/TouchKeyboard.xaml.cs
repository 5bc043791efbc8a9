using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TouchPOS.Views;

/// <summary>
/// On-screen keyboard. Edits the attached target TextBox directly, inserting
/// at its caret or replacing its current selection.
/// </summary>
public partial class TouchKeyboard : UserControl
{
    public TextBox? Target { get; set; }
    /// <summary>
    /// The keyboard starts in caps lock, so the first letters typed are upper case.
    /// </summary>
    private bool _shifted = true;
    private bool _capsLock = true;
    private DateTime _lastShiftTap = DateTime.MinValue;

    public TouchKeyboard()
    {
        InitializeComponent();
        // Apply the initial shift labels.
        Loaded += (_, _) => UpdateShiftState();
    }

    private void Key_Click(object sender, RoutedEventArgs e)
    {
        if (Target is null) return;
        // Every button wired to Key_Click must carry a string Tag, or this cast throws.
        var tag = (string)((Button)sender).Tag;
        var pos = Target.SelectionStart;
        var sel = Target.SelectionLength;
        var text = Target.Text;

        switch (tag)
        {
            case "BS":
                if (sel > 0) Replace(pos, sel, "");
                else if (pos > 0) { Target.Text = text.Remove(pos - 1, 1); Target.SelectionStart = pos - 1; }
                return;
            case "SP": Replace(pos, sel, " "); return;
            case "ENT":
                if (Target.AcceptsReturn) { Replace(pos, sel, "\n"); }
                else
                {
                    // Single-line field — Enter submits: hide the keyboard,
                    // drop keyboard focus and push the field text back to its
                    // binding source.
                    var field = Target;
                    // Capture the field first, because Close_Click sets Target to null and the
                    // binding update below still needs it.
                    Close_Click(this, e);
                    Keyboard.ClearFocus();
                    field.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                }
                return;
            case "CLR": Target.Text = ""; Target.SelectionStart = 0; return;
            case "SHIFT":
                var now = DateTime.Now;
                // Two shift taps within 400 ms toggle caps lock. Resetting the timestamp
                // afterwards stops a third quick tap from counting as another double tap.
                if ((now - _lastShiftTap).TotalMilliseconds < 400)
                {
                    _capsLock = !_capsLock;
                    _shifted = _capsLock;
                    _lastShiftTap = DateTime.MinValue;
                }
                else
                {
                    // A single tap while caps lock is on turns caps lock and shift off together
                    // rather than toggling shift alone.
                    if (_capsLock) { _capsLock = false; _shifted = false; }
                    else _shifted = !_shifted;
                    _lastShiftTap = now;
                }
                UpdateShiftState();
                return;
        }

        // Character key (may be multi-char). Letter case follows the shift
        // state; single punctuation/symbol tags insert verbatim.
        string ch = _shifted ? tag.ToUpper() : tag.ToLower();
        // Single non-letter tags such as "@" or "," insert as written. Only letters and
        // multi-character tags take the shift case.
        if (tag.Length == 1 && !char.IsLetter(tag[0])) ch = tag;
        Replace(pos, sel, ch);
        // One-shot shift lasts for one letter. Under caps lock it stays on.
        if (tag.Length == 1 && char.IsLetter(tag[0]) && _shifted && !_capsLock)
        {
            _shifted = false;
            UpdateShiftState();
        }
    }

    /// <summary>Relabels letter keys for the current shift/caps state and
    /// tints the shift key: blue = caps lock, amber = one-shot, grey = off.</summary>
    private void UpdateShiftState()
    {
        foreach (var b in FindVisualChildren<Button>(this))
        {
            // Only single-letter tags are relabelled, so keys like BS, SHIFT and the digits keep
            // their content.
            if (b.Tag is string tag && tag.Length == 1 && char.IsLetter(tag[0]))
                b.Content = _shifted ? tag.ToUpper() : tag.ToLower();
        }

        ShiftBtn.Background = new SolidColorBrush(
            _capsLock ? Color.FromRgb(25, 118, 210)
            : _shifted ? Color.FromRgb(245, 127, 23)
            : Color.FromRgb(46, 46, 52));
    }

    private void Replace(int pos, int len, string insert)
    {
        if (Target is null) return;
        // Assigning Text resets the caret, so it is placed again after the insert. For example,
        // "abc" with pos 1, len 1 and insert "X" gives "aXc" with the caret at 2.
        Target.Text = Target.Text.Remove(pos, len).Insert(pos, insert);
        Target.SelectionStart = pos + insert.Length;
        Target.SelectionLength = 0;
    }

    private static System.Collections.Generic.IEnumerable<T> FindVisualChildren<T>(
        System.Windows.DependencyObject parent) where T : System.Windows.DependencyObject
    {
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T t) yield return t;
            foreach (var desc in FindVisualChildren<T>(child)) yield return desc;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Hide the keyboard and release the target TextBox.
        Visibility = Visibility.Collapsed;
        Target = null;
    }
}
